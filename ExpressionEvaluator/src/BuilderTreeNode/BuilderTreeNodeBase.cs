using System.Collections.Generic;
using System.Linq.Expressions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    /// <summary>
    /// Builder node represents one operator in syntax tree.
    /// </summary>
    /// <remarks>
    /// <para>The members and methods of this type are not intended to be used by third program. This type and its members are intended to be based only to evaluate mechanism.</para>
    /// <para>A syntax tree tree that has started to build is structured later and represent the executable intentions. The tree is given as parameter to this class.</para>
    /// <para>Each node has zero or many idents. Idents are words or numbers on the left site of operator. Nodes has also one operator or not. Operators are '+', '-', '*', '/' and others.</para>
    /// <para>
    /// For example a node with identificators ['10','this','MyProperty'] and operator '+' represet an formula = (10 + this.MyProperty);</para>
    /// </remarks>
    internal abstract class BuilderTreeNodeBase
    {
        List<CodeBlock> _Idents;
        BuilderTreeNodeBase _Parent;
        List<BuilderTreeNodeBase> _Nodes;

        #region Constructor
        /// <summary>
        /// Constructor for BuilderTreeNodeBase object.
        /// </summary>
        public BuilderTreeNodeBase()
        {
            this.Nodes = new List<BuilderTreeNodeBase>();
            this.Idents = new List<CodeBlock>();
        }

        #endregion
        #region Properties
        /// <summary>
        /// <para>Ident list. Idents contains names of variable or numbers in left side of operator.</para>
        /// <para>For example list ['10','this','MyProperty'] and operator (set in calle class) '+' represet an formula = (10 + this.MyProperty);</para>
        /// </summary>
        public List<CodeBlock> Idents {
            get { return _Idents; }
            set { _Idents = value; }
        }

        /// <summary>
        /// Parent node. If node is root parent carry null.
        /// </summary>
        public BuilderTreeNodeBase Parent {
            get { return _Parent; }
            set { _Parent = value; }
        }

        /// <summary>
        /// Method depend list of nodes.
        /// </summary>
        public List<BuilderTreeNodeBase> Nodes {
            get { return _Nodes; }
            internal set { _Nodes = value; }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Method move last ident form top node to sub node.
        /// </summary>
        /// <param name="newNode">New sub node</param>
        public void MoveLastToNewNode(ExpressionNode newNode)
        {
            // This throws if the node has no children. Only the child object moves to the new
            // node; its own Parent field is not changed here.
            BuilderTreeNodeBase lastNode = this.Nodes[this.Nodes.Count - 1];
            
            newNode.Nodes.Add(lastNode);

            this.Nodes.Remove(lastNode);
        }
        #endregion

        /// <summary>
        /// Each subclass turns its subtree into a single LINQ expression, resolving names against
        /// the parameters and lookups held by the tree.
        /// </summary>
        public abstract Expression GetExpression(BuilderTree tree);
    }
}
