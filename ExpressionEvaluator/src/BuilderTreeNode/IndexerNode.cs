/*
 * Builds element access for a bracketed index list written after an expression. Each child node's
 * expression becomes one index on the parent expression, and the node can print itself back in
 * bracket form. Indexing a bare type is rejected with an EvalException that points at the opening
 * bracket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    /// <summary>
    /// Indexer node to save indexes accessible by square brackets
    /// </summary>
    internal class IndexerNode : OpaqueExpressionNode
    {
        public CodeBlock StartBracket { get; set; }
        public CodeBlock EndBracket { get; set; }

        public override Expression GetParentExpression(Expression parent, BuilderTree tree)
        {
            // One index uses the single-index overload of Expression.ArrayIndex, which addresses a
            // one-dimensional array. With several indexes, e.g. m[i,j], all the index expressions
            // go to the list overload, which addresses a multidimensional array.
            if (Nodes.Count == 1)
            {
                return Expression.ArrayIndex(parent, Nodes[0].GetExpression(tree));
            }
            else if (Nodes.Count > 1)
            {
                List<Expression> exl = new List<Expression>();
                foreach (BuilderTreeNodeBase node in Nodes)
                {
                    exl.Add(node.GetExpression(tree));
                }
                return Expression.ArrayIndex(parent, exl);
            }
            else throw new EvalException("Indexer should have indexes!", Idents[0]);
        }

        public override Expression GetParentExpression(Type parent, BuilderTree tree)
        {
            throw new EvalException("Static indexer not supported!", StartBracket);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            // A comma is written between indexes but not before the first, so two nodes print as
            // [a,b].
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(",");
                }
                sb.Append(Nodes[i].ToString());
            }
            sb.Append("]");
            return sb.ToString();
        }
    }
}
