/*
 * Holds the parse tree that the parser grows node by node, with a cursor, Current, marking where
 * the next node attaches. AddNewAndSetToCurrent hangs a node below the cursor,
 * SetAsParentToCurrent splices one in above it, and the GoTo and Find methods move the cursor back
 * up. After each insertion, CorrectRoot moves Root to the cursor when the cursor has no parent.
 * GenerateExpression builds the result from Root and passes this tree along, so nodes can read
 * Parameters, the lookup lists, Extensions and fresh anonymous type names.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ExpressionEvaluator.Extended;

namespace ExpressionEvaluator.BuilderTreeNode
{
    internal class BuilderTree
    {
        /// <summary>
        /// Counts names handed out by GetNewAnonymousTypeName, separately for each tree.
        /// </summary>
        private int _AnonymousTypesCount;

        public BuilderTree(List<string> lookupNamespaces,
                           List<string> lookupAssemblies,
                           List<ExtensionInfo> extensions,
                           ParameterExpression[] parameters)
        {
            _AnonymousTypesCount = 0;
            Root = new ExpressionNode();
            Current = Root;
            Parameters = parameters;
            LookupAssemblies = lookupAssemblies;
            LookupNamespaces = lookupNamespaces;
            Extensions = extensions;
        }

        public string GetNewAnonymousTypeName()
        {
            // Post-increment: the first call gives "<>f__AnonymousType0", the next
            // "<>f__AnonymousType1".
            return String.Format("<>f__AnonymousType{0}", _AnonymousTypesCount++);
        }

        public ParameterExpression[] Parameters { get; private set; }

        public List<string> LookupNamespaces { get; private set; }
        public List<string> LookupAssemblies { get; private set; }
        public List<ExtensionInfo> Extensions { get; private set; }

        public BuilderTreeNodeBase Root { get; internal set; }

        public BuilderTreeNodeBase Current { get; internal set; }

        public void AddNewAndSetToCurrent(BuilderTreeNodeBase newChild)
        {
            // If Current is null the node gets no parent, and CorrectRoot then makes it Root.
            newChild.Parent = Current;
            if (Current != null)
            {
                Current.Nodes.Add(newChild);
            }
            Current = newChild;
            CorrectRoot();
        }

        public void SetAsParentToCurrent(BuilderTreeNodeBase newChild)
        {
            // Splices newChild between Current and its parent; newChild is appended at the end of
            // the parent's Nodes, not at Current's old position.
            newChild.Parent = Current.Parent;
            newChild.Nodes.Add(Current);
            if (Current.Parent != null)
            {
                Current.Parent.Nodes.Remove(Current);
                Current.Parent.Nodes.Add(newChild);
            }
            Current.Parent = newChild;
            Current = newChild;

            // If Current had no parent, newChild is now the topmost node and becomes Root.
            CorrectRoot();
        }

        private void CorrectRoot()
        {
            if (Current.Parent == null)
            {
                Root = Current;
            }
        }

        public void GoToParent()
        {
            // The assertion is checked only in debug builds.
            System.Diagnostics.Debug.Assert(Current != Root, "Whoaaa, you are already on the top!");
            Current = Current.Parent;
        }

        public void GoToParentExpression()
        {
            System.Diagnostics.Debug.Assert(Current != Root, "Whoaaa, you are already on the top!");
            // An OpaqueExpressionNode is left together with its parent, moving the cursor up two
            // levels instead of one.
            if (Current is OpaqueExpressionNode)
            {
                Current = Current.Parent.Parent;
            }
            else
            {
                Current = Current.Parent;
            }
        }

        public Expression GenerateExpression()
        {
            return Root.GetExpression(this);
        }

        /// <summary>
        /// Walks up from Current's parent, never Current itself, to the nearest node that a closing
        /// round bracket or a comma ends (a comma also ends an index, as in a[1,2]); on failure
        /// Current is left unchanged.
        /// </summary>
        public bool FindNearestClosingBracketAndSetCurrent()
        {
            BuilderTreeNodeBase currentNode = Current;

            while (currentNode.Parent != null)
            {
                currentNode = currentNode.Parent;
                if (currentNode is BracketNode
                    || currentNode is FunctionOrPropertyNode
                    || currentNode is NewInstanceNode || currentNode is NotNode
                    || currentNode is IndexerNode)
                {
                    Current = currentNode;
                    return true;
                }
            }
            return false;
        }

        public bool FindNearestClosingIndexBracketAndSetCurrent()
        {
            // Same walk as FindNearestClosingBracketAndSetCurrent, but only an IndexerNode
            // matches, so every other node type on the way is passed over; Current is untouched
            // when none is found.
            BuilderTreeNodeBase currentNode = Current;

            while (currentNode.Parent != null)
            {
                currentNode = currentNode.Parent;
                if (currentNode is IndexerNode)
                {
                    Current = currentNode;
                    return true;
                }
            }
            return false;
        }
    }
}
