/*
 * Builds a LINQ expression that constructs an object from a parsed "new" node. The type is
 * resolved from the joined identifier texts: it is built as an anonymous type, looked up in
 * registered namespaces for a single identifier, or looked up in registered assemblies otherwise.
 * Non-opaque children become constructor arguments, and a constructor is chosen by their types.
 * Each opaque child then wraps the result in turn. ToString renders the node back as source-like
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;

using ExpressionEvaluator.Anonymous;
using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator.BuilderTreeNode
{
	/// <summary>
	/// [event] = [new] [Type_Without_args_with_parentheses] [? parentheses] [{?] [= | x, y, z | null | false | [...]] [}?] [?parentheses]
	/// </summary>
	class NewInstanceNode : ExpressionNode
	{
		public CodeBlock StartBracket { get; set; }
		public CodeBlock EndBracket { get; set; }

		/// <summary>
		/// Parameters are all children, excluding construction "new ="
		/// </summary>
		private IEnumerable<BuilderTreeNodeBase> GetParameterNodes()
		{
			foreach (var node in Nodes)
				if (!(node is OpaqueExpressionNode))
					yield return node;
		}

		private IEnumerable<OpaqueExpressionNode> GetOpaqueNodes()
		{
			foreach (var node in Nodes)
				if (node is OpaqueExpressionNode)
					yield return node as OpaqueExpressionNode;
		}

		public override Expression GetExpression(BuilderTree tree)
		{
			var typeName = string.Empty;
			// Identifier texts are joined with no separator added.
			Idents.ForEach(code => typeName += code.Text);

			// try find type in assemblies.
			Type type;
			bool isAnonymous = false;

			// A first identifier that starts with "<>" or is empty marks an anonymous type, whose
			// properties are named from the argument nodes.
			if (Idents[0].Text.StartsWith("<>") || Idents[0].Text == string.Empty)
			{
				type = CreateAnonymousType(tree);
				isAnonymous = true;
			}
			else if (Idents.Count == 1)
			{
				type = TryToFindTypeInRegisteredNamespaces(typeName, tree);
			}
			else
			{
				type = TryToFindTypeInRegisteredAssemblies(typeName, tree);
			}
			
			if (type == null)
				throw new EvalException(string.Format("Unable to lookup for type '{0}'!", typeName), StartBracket);

			// With no children, the parameterless constructor is used.
			if (Nodes.Count == 0)
				return Expression.New(type);

			Expression parent = null;
			var args = new List<Expression>();
			var argTypes = new List<Type>();

			foreach (var node in GetParameterNodes())
			{
				Expression newArgExpr;

				// An anonymous member node is a name/value pair: Nodes[0] gives the property name
				// used in CreateAnonymousType, and Nodes[1] gives the value.
				if (isAnonymous)
					newArgExpr = node.Nodes[1].GetExpression(tree);
				else
					newArgExpr = node.GetExpression(tree);
				
				args.Add(newArgExpr);
				argTypes.Add(newArgExpr.Type);
			}
			parent = CreateNewExpression(type, args, argTypes);

			// build parameterized instance
			foreach (var node in GetOpaqueNodes())
				parent = node.GetParentExpression(parent, tree);

			return parent;
		}

		private Type CreateAnonymousType(BuilderTree tree)
		{
			string newName;
			
			if (Idents[0].Text != string.Empty)
				newName = Idents[0].Text.Split('`')[0];
			else
				newName = tree.GetNewAnonymousTypeName();

			return AnonymousTypeBuilder.BuildType(newName,
				GetParameterNodes().Select(node => node.Nodes[0].Idents[0].Text).ToArray());
		}

		private static Expression CreateNewExpression(Type type, List<Expression> arguments, List<Type> argumentsTypes)
		{
			// Type arguments come from the argument types in order. For example, arguments of type
			// int and string close the definition as <int, string>. Passing the property getters
			// as members links each argument to a property by position.
			if (type.IsGenericTypeDefinition)
			{
				type = type.MakeGenericType(argumentsTypes.ToArray());
				var ctor = type.GetConstructor(argumentsTypes.ToArray());
				var members = type.GetProperties().Select(prop => prop.GetGetMethod()).ToArray();
				return Expression.New(ctor, arguments, members);
			}
			var constructor = type.GetConstructor(argumentsTypes.ToArray());
			return Expression.New(constructor, arguments);
		}

		public override string ToString()
		{
			var result = new StringBuilder("new ");

			Idents.ForEach(code => result.Append(code.Text));

			result.Append("(");

			// The counter i ensures ", " is written only between parameters.
			var i = 0;
			foreach (var node in GetParameterNodes())
			{
				if (i > 0)
					result.Append(", ");

				result.Append(node.ToString());

				i++;
			}

			result.Append(")");

			foreach (var node in GetOpaqueNodes())
				result.Append(node.ToString());

			return result.ToString();
		}
	}
}
