namespace ExpressionEvaluator
{
    internal class ExpressionOperatorLambda : ExpressionOperator
    {
        /// <summary>
        /// The 200 is the precedence value for "=&gt;"; what it means depends on how
        /// ExpressionOperator ranks values.
        /// </summary>
        public ExpressionOperatorLambda()
            : base(200, "=>", null)
        { }
    }
}
