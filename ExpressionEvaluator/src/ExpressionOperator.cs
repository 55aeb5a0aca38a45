using System;
using System.Linq.Expressions;

namespace ExpressionEvaluator
{
    /// <summary>
    /// Contains informations about registered operator.
    /// </summary>
    internal class ExpressionOperator
    {
        
        /// <summary>
        /// Contructor for ExpressionOperator
        /// </summary>
        /// <param name="priority">Priority of current operator.</param>
        /// <param name="operatorName">Name of the operator. For operator '+' enter string '+'.</param>
        /// <param name="binaryExpression">Binary expression definition.</param>
        public ExpressionOperator(int priority, string operatorName, Func<Expression, Expression, Expression> binaryExpression) {
            // Priority only orders operators against each other; operators with a lower value
            // bind tighter, so '*' and '/' need a lower value than '+'.
            this.Priority = priority;
            this.OperatorName = operatorName;
            // The delegate receives left and right operands that have already been widened to a
            // common type, unless one side is typed as Object.
            this.BinaryExpression = binaryExpression;
        }

        /// <summary>
        /// <para>Priority of current operator object.</para>
        /// <para>Mathematically, the higher number is executed after the lower number.</para>
        /// <para>For example Priority for operator ['+'] is higher than ['*', '/']</para>
        /// </summary>
        public int Priority {
            get;private set;
        }
        /// <summary>
        /// Name of the operator.
        /// </summary>
        public string OperatorName {
            get;private set;
        }
        /// <summary>
        /// Definition of the binary expression that for example number var 'a' and 'b' execute on plus operator -> Expression.Add(a, b)
        /// </summary>
        public Func<Expression,Expression,Expression> BinaryExpression {
            get;private set;
        }
    }
}
