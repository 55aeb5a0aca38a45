using System;
using System.Linq;
using ExpressionEvaluator.Expceptions;
using System.Linq.Expressions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    internal class BracketNode : BuilderTreeNodeBase
    {        
        /// <summary>
        /// <para>The begining of the bracket.</para>
        /// <para>If bracket is first in the node and begining is filled that mean special event occure.</para>
        /// <para>For example sum x = (from x in list x > 0 select x).Sum();</para>
        /// <para>In this example formula use From and Sum key words.</para>
        /// <para>If the StartBracket is empty the my code execute formula = ( 1 - 2 + ( 3 - 4 ) - 5 )</para>
        /// <para>Sub bracket ( 3 - 4 ) has own node that is deepper inside first bracket.</para>
        /// <para>Each sun bracket has own node.</para>
        /// </summary>
        public CodeBlock StartBracket { get; set; }

        /// <summary>
        /// The end of the bracket.
        /// </summary>
        public CodeBlock EndBracket { get; set; }

        public override Expression GetExpression(BuilderTree tree)
        {
            // Only the first child is compiled; any further comma-separated children are ignored
            // here, and an empty bracket throws.
            return Nodes[0].GetExpression(tree);
        }

        public override string ToString()
        {
            if (Nodes.Count > 0)
            {
                String result = String.Empty;

                foreach (var n in this.Nodes)
                {
                    if (result.Length > 0)
                        result += ", ";

                    result += n.ToString();
                }

                // The output comes out as (a, b); the lambda parameter names are read from this
                // same per-child ToString.
                return "(" + result + ")";
            }
            else return "()";
        }
    }
}
