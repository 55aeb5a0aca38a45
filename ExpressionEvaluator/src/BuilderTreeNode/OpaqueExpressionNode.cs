using System;
using System.Linq.Expressions;
using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    /// <summary>
    /// Node that note contains it's own expression but predecessor can with only can only be resolved after node was created
    /// examples of this node are: PropertyOrFunction and Indexer
    /// </summary>
    internal abstract class OpaqueExpressionNode : BuilderTreeNodeBase
    {
        /// <summary>
        /// Gets expression witch is composed from parent (generally holds property or function name
        /// called on the parent; indexer for example)
        /// </summary>
        public abstract Expression GetParentExpression(Expression parent, BuilderTree tree);
        /// <summary>
        /// Gets expression witch is composed from parent when parent knows only his type - this is case of
        /// calling static method
        /// </summary>
        public abstract Expression GetParentExpression(Type parent, BuilderTree tree);//called only when property name or function is parent of this function
        /// <summary>
        /// Throws error becouse this method shouldn't be called directly, only through schema it is called by drilling to childs
        /// </summary>
        public override Expression GetExpression(BuilderTree tree)
        {
            // These nodes only make sense when applied to a preceding value, so evaluating one
            // alone is always an error that points at its first ident.
            throw new EvalException("Whoa, this node cannot be called as normal node, because it acts as parent node", Idents[0] );
        }
    }
}
