// Stand-in for ExpressionBuilder's EditableExpression, which no package registry serves, written
// from the timing program's calls: an expression tree becomes a tree of plain nodes with public
// parameterless constructors and read/write properties, so that XmlSerializer writes and reads
// them. Types, methods and constructors are held by name, and ToExpression() rebuilds the tree
// from those names. It carries the kinds of node that the program serializes: lambda, parameter,
// constant, binary, method call and new.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Serialization;

namespace ExpressionBuilder
{
    [XmlInclude(typeof(EditableLambdaExpression)), XmlInclude(typeof(EditableParameterExpression)),
     XmlInclude(typeof(EditableConstantExpression)), XmlInclude(typeof(EditableBinaryExpression)),
     XmlInclude(typeof(EditableMethodCallExpression)), XmlInclude(typeof(EditableNewExpression))]
    public abstract class EditableExpression
    {
        /// <summary>
        /// Assembly-qualified name of the node's type.
        /// </summary>
        public string TypeName { get; set; }

        public static EditableExpression CreateEditableExpression(Expression expression)
        {
            if (expression == null)
                return null;

            switch (expression.NodeType)
            {
                case ExpressionType.Lambda:
                    return new EditableLambdaExpression((LambdaExpression)expression);
                case ExpressionType.Parameter:
                    return new EditableParameterExpression((ParameterExpression)expression);
                case ExpressionType.Constant:
                    return new EditableConstantExpression((ConstantExpression)expression);
                case ExpressionType.Call:
                    return new EditableMethodCallExpression((MethodCallExpression)expression);
                case ExpressionType.New:
                    return new EditableNewExpression((NewExpression)expression);
            }

            if (expression is BinaryExpression)
                return new EditableBinaryExpression((BinaryExpression)expression);

            throw new NotSupportedException(String.Format("Expression node '{0}' is not supported.", expression.NodeType));
        }

        /// <summary>
        /// Rebuilds the expression tree; parameters of the same name are one parameter.
        /// </summary>
        public Expression ToExpression()
        {
            return ToExpression(new Dictionary<string, ParameterExpression>());
        }

        internal abstract Expression ToExpression(Dictionary<string, ParameterExpression> parameters);

        protected void SetType(Type type)
        {
            TypeName = type.AssemblyQualifiedName;
        }

        protected Type GetNodeType()
        {
            return Type.GetType(TypeName, true);
        }

        protected static List<EditableExpression> CreateEditableExpressions(IEnumerable<Expression> expressions)
        {
            return expressions.Select(CreateEditableExpression).ToList();
        }

        protected static Expression[] ToExpressions(List<EditableExpression> expressions, Dictionary<string, ParameterExpression> parameters)
        {
            return expressions.Select(item => item.ToExpression(parameters)).ToArray();
        }

        protected static List<string> GetTypeNames(IEnumerable<ParameterInfo> parameters)
        {
            return parameters.Select(item => item.ParameterType.AssemblyQualifiedName).ToList();
        }

        protected static Type[] GetTypes(List<string> typeNames)
        {
            return typeNames.Select(item => Type.GetType(item, true)).ToArray();
        }
    }

    public class EditableLambdaExpression : EditableExpression
    {
        public EditableLambdaExpression()
        {
            Parameters = new List<EditableParameterExpression>();
        }

        public EditableLambdaExpression(LambdaExpression lambda)
        {
            SetType(lambda.Type);
            Parameters = lambda.Parameters.Select(item => new EditableParameterExpression(item)).ToList();
            Body = CreateEditableExpression(lambda.Body);
        }

        public List<EditableParameterExpression> Parameters { get; set; }

        public EditableExpression Body { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            var lambdaParameters = Parameters.Select(item => (ParameterExpression)item.ToExpression(parameters)).ToArray();
            return Expression.Lambda(GetNodeType(), Body.ToExpression(parameters), lambdaParameters);
        }
    }

    public class EditableParameterExpression : EditableExpression
    {
        public EditableParameterExpression()
        {
        }

        public EditableParameterExpression(ParameterExpression parameter)
        {
            SetType(parameter.Type);
            Name = parameter.Name;
        }

        public string Name { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            ParameterExpression parameter;
            if (!parameters.TryGetValue(Name, out parameter))
            {
                parameter = Expression.Parameter(GetNodeType(), Name);
                parameters.Add(Name, parameter);
            }
            return parameter;
        }
    }

    public class EditableConstantExpression : EditableExpression
    {
        public EditableConstantExpression()
        {
        }

        public EditableConstantExpression(ConstantExpression constant)
        {
            SetType(constant.Type);
            Value = Convert.ToString(constant.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as invariant text, read back by the node's type.
        /// </summary>
        public string Value { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            var type = GetNodeType();
            return Expression.Constant(Convert.ChangeType(Value, type, CultureInfo.InvariantCulture), type);
        }
    }

    public class EditableBinaryExpression : EditableExpression
    {
        public EditableBinaryExpression()
        {
        }

        public EditableBinaryExpression(BinaryExpression binary)
        {
            SetType(binary.Type);
            NodeType = binary.NodeType;
            Left = CreateEditableExpression(binary.Left);
            Right = CreateEditableExpression(binary.Right);
        }

        public ExpressionType NodeType { get; set; }

        public EditableExpression Left { get; set; }

        public EditableExpression Right { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            return Expression.MakeBinary(NodeType, Left.ToExpression(parameters), Right.ToExpression(parameters));
        }
    }

    public class EditableMethodCallExpression : EditableExpression
    {
        public EditableMethodCallExpression()
        {
            ParameterTypeNames = new List<string>();
            Arguments = new List<EditableExpression>();
        }

        public EditableMethodCallExpression(MethodCallExpression call)
        {
            SetType(call.Type);
            DeclaringTypeName = call.Method.DeclaringType.AssemblyQualifiedName;
            MethodName = call.Method.Name;
            ParameterTypeNames = GetTypeNames(call.Method.GetParameters());
            Object = CreateEditableExpression(call.Object);
            Arguments = CreateEditableExpressions(call.Arguments);
        }

        public string DeclaringTypeName { get; set; }

        public string MethodName { get; set; }

        public List<string> ParameterTypeNames { get; set; }

        /// <summary>
        /// The instance the method is called on; null for a static method.
        /// </summary>
        public EditableExpression Object { get; set; }

        public List<EditableExpression> Arguments { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            var method = Type.GetType(DeclaringTypeName, true).GetMethod(MethodName, GetTypes(ParameterTypeNames));
            var instance = Object == null ? null : Object.ToExpression(parameters);
            return Expression.Call(instance, method, ToExpressions(Arguments, parameters));
        }
    }

    public class EditableNewExpression : EditableExpression
    {
        public EditableNewExpression()
        {
            ParameterTypeNames = new List<string>();
            Arguments = new List<EditableExpression>();
        }

        public EditableNewExpression(NewExpression newExpression)
        {
            SetType(newExpression.Type);
            ParameterTypeNames = GetTypeNames(newExpression.Constructor.GetParameters());
            Arguments = CreateEditableExpressions(newExpression.Arguments);
        }

        public List<string> ParameterTypeNames { get; set; }

        public List<EditableExpression> Arguments { get; set; }

        internal override Expression ToExpression(Dictionary<string, ParameterExpression> parameters)
        {
            var constructor = GetNodeType().GetConstructor(GetTypes(ParameterTypeNames));
            return Expression.New(constructor, ToExpressions(Arguments, parameters));
        }
    }
}
