/*
 * Turns a quoted string token into a string constant; ToString puts the quotes back for printing.
 */
using System.Linq.Expressions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    internal class TextNode : BuilderTreeNodeBase
    {
        public override Expression GetExpression(BuilderTree tree)
        {
            return Expression.Constant(this.Idents[0].Text);
        }

        public override string ToString()
        {
            return "\"" + this.Idents[0].Text + "\"";
        }
    }
}
