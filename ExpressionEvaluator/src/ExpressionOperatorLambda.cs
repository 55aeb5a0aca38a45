namespace ExpressionEvaluator
{
    internal class ExpressionOperatorLambda : ExpressionOperator
    {
        /// <summary>
        /// The 200 ranks "=&gt;" after every other operator, so a lambda's body takes the whole
        /// expression to its right.
        /// </summary>
        public ExpressionOperatorLambda()
            : base(200, "=>", null)
        { }
    }
}
