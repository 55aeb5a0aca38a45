using System;
using System.Collections.Generic;
using System.Linq;
using ExpressionEvaluator.BuilderTreeNode;
using System.Linq.Expressions;

namespace ExpressionEvaluator.Extended
{
    /// <summary>
    /// Helper class which holds lambda funcion or expression in case of extended function call.
    /// </summary>
    internal class ParameterForLambdaResolve
    {
        /// <summary>
        /// Initialize class
        /// </summary>
        /// <param name="nonLambdaParamExpression">Simple .net expression</param>
        public ParameterForLambdaResolve(Expression nonLambdaParamExpression)
        {
            IsLambda = false;

            NonLambdaParamExpression = nonLambdaParamExpression;
        }

        /// <summary>
        /// Initialize class
        /// </summary>
        /// <param name="lambdaNode">Lambda node</param>
        public ParameterForLambdaResolve(BuilderTreeNodeBase lambdaNode)
        {
            IsLambda = true;
            LambdaNode = lambdaNode;

            // The parameter names are captured once, at construction, from the node's first child.
            LambdaParameters = GetLambdaParameterNames(lambdaNode);
        }

        private static String[] GetLambdaParameterNames(BuilderTreeNodeBase lambdaNode)
        {
            List<String> result = new List<string>();

            if (lambdaNode.Nodes.Count > 0)
            {
                // A bracketed head such as (x, y) gives one name per child, while a bare head such
                // as x gives a single name.
                if( lambdaNode.Nodes[0] is  BracketNode )
                    foreach(var child in lambdaNode.Nodes[0].Nodes)
                        result.Add(child.ToString());
                else
                    result.Add(lambdaNode.Nodes[0].ToString());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Value determine if this is a lambda. 
        /// In case of true <see cref="ParameterForLambdaResolve.LambdaNode"/> should be filled
        /// </summary>
        public Boolean IsLambda
        {
            get;
            private set;
        }

        /// <summary>
        /// If IsLambda is true, this should be filled.
        /// </summary>
        public BuilderTreeNodeBase LambdaNode
        {
            get;
            private set;
        }

        /// <summary>
        /// Each lambda function has define parameter(s). For example delegate (int x, int y) expects 
        /// to have a 2 parameter that expected to be int. This array hold the name of the defined param
        /// </summary>
        public String[] LambdaParameters
        {
            get;
            private set;
        }

        /// <summary>
        /// Otherwise if IsLambda is false this parameter hold normal .Net expression
        /// </summary>
        public Expression NonLambdaParamExpression
        {
            get;
            private set;
        }
    }
}
