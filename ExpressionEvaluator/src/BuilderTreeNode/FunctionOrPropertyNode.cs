/*
 * Turns a dotted member access or call into an expression, either on an instance expression or on
 * a type for static access. A property or field is looked up by the name in Idents[0]. A call
 * first builds each child node as an argument. When any argument is a lambda, or no method is
 * found on the instance's type, the arguments go to ExtendedResolve.CreateExpression. ToString
 * writes the node back as source text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

using ExpressionEvaluator.Extended;
using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator.BuilderTreeNode
{
    internal class FunctionOrPropertyNode : OpaqueExpressionNode
    {
        public bool IsProperty { get; set; }

        public FunctionOrPropertyNode()
        {
            this.IsProperty = false;
        }

        /// <summary>
        /// Instance form: parent is the already built expression left of the dot.
        /// </summary>
        public override Expression GetParentExpression(Expression parent, BuilderTree tree)
        {
            if (this.IsProperty)
            {
                return Expression.PropertyOrField(parent, this.Idents[0].Text);
            }
            else
            {
                // A lambda argument is handed over as its unbuilt node, while every other argument
                // is built here with the tree.
                if (this.Nodes.Any(node => node is ExpressionNode && (node as ExpressionNode).Operator is ExpressionOperatorLambda))
                {
                    List<ParameterForLambdaResolve> arguments = new List<ParameterForLambdaResolve>();

                    foreach (BuilderTreeNodeBase node in this.Nodes)
                    {
                        ParameterForLambdaResolve param;
                        if (node is ExpressionNode && (node as ExpressionNode).Operator is ExpressionOperatorLambda)
                        {
                            param = new ParameterForLambdaResolve(node);
                        }
                        else
                        {
                            param = new ParameterForLambdaResolve(node.GetExpression(tree));
                        }


                        arguments.Add(param);
                    }

                    return ExtendedResolve.CreateExpression(parent, tree, this.Idents[0], arguments);
                }
                else
                {
                    List<Expression> arguments = new List<Expression>();
                    List<Type> argumentTypes = new List<Type>();
                    foreach (BuilderTreeNodeBase node in this.Nodes)
                    {
                        Expression exp = node.GetExpression(tree);
                        arguments.Add(exp);
                        argumentTypes.Add(exp.Type);
                    }

                    // Extension methods are not members of parent.Type, so GetMethod returns null
                    // for them and the call falls back to ExtendedResolve with the built
                    // arguments.
                    MethodInfo method = parent.Type.GetMethod(this.Idents[0].Text, argumentTypes.ToArray());
                    if (method == null)
                    {
                        var param = new List<ParameterForLambdaResolve>();
                        foreach (var argument in arguments)
                        {
                            param.Add(new ParameterForLambdaResolve(argument));
                        }

                        return ExtendedResolve.CreateExpression(parent, tree, this.Idents[0], param);
                    }

                    // A static method found through an instance is called with a null instance, as
                    // Expression.Call requires for static methods.
                    return Expression.Call(method.IsStatic ? null : parent, method, arguments.ToArray());
                }
            }
        }

        /// <summary>
        /// Static form: parent is a type, so there is no instance and no lambda or extension path.
        /// </summary>
        public override Expression GetParentExpression(Type parent, BuilderTree tree)
        {

            if (this.IsProperty)
            {
                // The member is read through the type-based helper, because
                // Expression.PropertyOrField needs an instance expression.
                return ExpressionNode.GetPropertyOrFieldExpression(parent, this.Idents[0].Text);
            }
            else
            {
                List<Expression> arguments = new List<Expression>();
                List<Type> argumentTypes = new List<Type>();
                foreach (BuilderTreeNodeBase node in this.Nodes)
                {
                    Expression exp = node.GetExpression(tree);
                    arguments.Add(exp);
                    argumentTypes.Add(exp.Type);
                }
                // There is no extension fallback here; a static method name that does not match
                // the argument types exactly is an EvalException.
                var method = parent.GetMethod(this.Idents[0].Text, argumentTypes.ToArray());
                if (method == null)
                    throw new EvalException(String.Format("Unable to locate static method '{0}' of type '{1}'.", this.Idents[0].Text, parent), this.Idents[0]);
                return Expression.Call(method, arguments.ToArray());
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("." + this.Idents[0].Text);
            // A property node has no child nodes and prints as ".Name". A call such as ".Max(a,
            // b)" lists its arguments, and a call with no arguments prints without parentheses.
            if (this.Nodes.Count > 0)
            {
                sb.Append("(");
                for (int i = 0; i < this.Nodes.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(this.Nodes[i].ToString());
                }
                sb.Append(")");
            }

            return sb.ToString();
        }
    }
}
