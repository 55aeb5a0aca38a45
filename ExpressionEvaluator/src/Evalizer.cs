using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator
{
    public class Evalizer
    {
        /// <summary>
        /// HashSets make duplicate adds harmless; the Contains checks below only repeat that.
        /// </summary>
        private HashSet<string> _NamespacePatterns;
        private HashSet<string> _Assemblies;
        private HashSet<Type> _Types;

        private Dictionary<string, string> _SubstituteRegex;


        public Evalizer()
        {
            _NamespacePatterns = new HashSet<string>();
            _Assemblies = new HashSet<string>();
            _Types = new HashSet<Type>();

            // Add default used namespaces and assemblies.
            this.AddLookupNamespace("System");
            // This is compared with Module.Name, so it must be a file name like "mscorlib.dll",
            // not a full assembly name.
            this.AddLookupAssembly("mscorlib.dll");
        }

        /// <summary>
        /// Adds a namespace that is considered a "base namespace" and thus will be executed instead of printed
        /// when the namespace is used.
        /// </summary>
        /// <param name="namespaceName">The namespace to add.</param>
        /// <returns>The Evauliator.</returns>
        public Evalizer AddLookupNamespace(string namespaceName)
        {
            if (!_NamespacePatterns.Contains(namespaceName))
            {
                _NamespacePatterns.Add(namespaceName);
            }

            return this;
        }

        /// <summary>
        /// Adds a assembly to the list of assemblies that is looked into to decide whether to build the expression or execute it.
        /// </summary>
        /// <param name="assembly">The assembly to add.</param>
        /// <returns>The Evauliator.</returns>
        public Evalizer AddLookupAssembly(string assembly)
        {
            if (!_Assemblies.Contains(assembly))
            {
                _Assemblies.Add(assembly);
            }

            return this;
        }

        /// <summary>
        /// Adds a type to the list of types that should be considered when deciding whether to build the expression or execute it.
        /// </summary>
        /// <param name="type">The type to add.</param>
        /// <returns>The Evauliator.</returns>
        public Evalizer AddLookupType(Type type)
        {
            if (!_Types.Contains(type))
            {
                _Types.Add(type);
            }

            return this;
        }

        /// <summary>
        /// Adds a list of types to the list of types that should be considered when deciding whether to build the expression or execute it.
        /// </summary>
        /// <param name="types">The types to add.</param>
        /// <returns>The Evauliator.</returns>
        public Evalizer AddLookupTypes(IEnumerable<Type> types)
        {
            foreach (Type type in types)
            {
                this.AddLookupType(type);
            }

            return this;
        }

        /// <summary>
        /// Evalizes the specific lambda expression and return string that represent the expression,
        /// i.e. print out the expression tree.
        /// This methods assume that all right used namespaces are in place.
        /// </summary>
        /// <typeparam name="TDelegate">The lambda expression type.</typeparam>
        /// <param name="lambda">The lambda expression.</param>
        /// <returns>Text that represent the expression.</returns>
        public string Evalize<TDelegate>(Expression<TDelegate> lambda)
        {
            return this.EvalizeExpression(lambda.Body);
        }

        /// <summary>
        /// Evalizes the specific expression and return string that represent the expression,
        /// i.e. print out the expression tree.
        /// This methods assume that all right used namespaces are in place.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>Text that represent the expression.</returns>
        public string EvalizeExpression(Expression expression)
        {
            // The substitution table is reset on each call, so an instance must not be used from
            // two threads at once.
            _SubstituteRegex = new Dictionary<string, string>();
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            // Constants are printed with invariant culture, so 1.5 prints with a dot. The culture
            // is restored even if Simplify throws.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            bool isSimple;
            string execution;
            try
            {
                execution = Simplify(expression, out isSimple).ToString();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }

            foreach (KeyValuePair<string, string> pair in _SubstituteRegex)
            {
                // Patterns are applied in insertion order, and each one sees the output of the
                // ones before.
                execution = Regex.Replace(execution, pair.Key, pair.Value);
            }

            return execution;
        }

        /// <summary>
        /// Evaluates the specified expression.
        /// </summary>
        /// <param name="expr">The expression.</param>
        /// <returns>The result of executing the expression.</returns>
        private static object Evaluate(Expression expr)
        {
            // Compiles and runs the subexpression at once, so any side effects or exceptions
            // happen during printing.
            return Expression.Lambda(expr).Compile().DynamicInvoke();
        }

        /// <summary>
        /// Simplify the given expression. I.e. executes needed bits.
        /// </summary>
        /// <param name="part">The expression.</param>
        /// <param name="isSimplified">if set to true the expression is executed.</param>
        /// <returns>Simplified expression.</returns>
        private Expression Simplify(Expression part, out bool isSimplified)
        {
            isSimplified = false;

            if (part is BinaryExpression)
            {
                var binaryPart = part as BinaryExpression;
                // The flags from the operands are thrown away; a binary node is always rebuilt,
                // never folded as a whole.
                Expression left = Simplify(binaryPart.Left, out isSimplified);
                Expression right = Simplify(binaryPart.Right, out isSimplified);
                isSimplified = false;
                return Expression.MakeBinary(binaryPart.NodeType, left, right, binaryPart.IsLiftedToNull, binaryPart.Method, binaryPart.Conversion);
            }
            else if (part is ConstantExpression)
            {
                var constPart = part as ConstantExpression;
                // A constant of a type outside the known namespaces, assemblies and types is
                // marked simplified, so a member access on it gets evaluated.
                if (this.IsSimplifyType(constPart))
                {
                    isSimplified = true;
                    return BuildConstant(part);
                }
                else
                {
                    return BuildConstant(constPart, true);
                }
            }
            else if (part is MemberExpression)
            {
                var memPart = part as MemberExpression;
                // A static member has a null Expression, which returns not simplified here, so it
                // stays printed.
                Expression expr = Simplify(memPart.Expression, out isSimplified);
                if (isSimplified)
                {
                    isSimplified = true;
                    return BuildConstant(part);
                }
                else
                {
                    return Expression.MakeMemberAccess(expr, memPart.Member);
                }
            }
            else if (part is MethodCallExpression)
            {
                var methodPart = part as MethodCallExpression;
                // A method declared by an unknown type is run and replaced by its result.
                if (this.IsSimplifyType(methodPart))
                {
                    return BuildConstant(part);
                }


                List<Expression> arguments = new List<Expression>(methodPart.Arguments.Count);
                foreach (Expression argument in methodPart.Arguments)
                {
                    bool simplified;
                    arguments.Add(Simplify(argument, out simplified));
                }

                bool isExecuted;
                Expression instance = Simplify(methodPart.Object, out isExecuted);
                // Calling a method on an evaluated instance evaluates the whole call as well.
                if (isExecuted)
                {
                    isSimplified = true;
                    return BuildConstant(part);
                }

                // Extension methods print as instance calls, so they get no "Namespace.Type."
                // prefix pattern.
                if (methodPart.Method.IsStatic && !methodPart.Method.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false))
                {
                    this.CreateReplacePatternForStaticMethod(methodPart.Method);
                }

                return Expression.Call(instance, methodPart.Method, arguments);
            }
            else if (part is NewExpression)
            {
                var classPart = part as NewExpression;
                // For type Foo in namespace N, "new Foo(" becomes "new N.Foo(" unless a dot comes
                // before it, so a name that is already qualified is left alone.
                string pattern = String.Format(@"([^\.]|^)(new {0})(\()", classPart.Type.Name);
                if (!_SubstituteRegex.ContainsKey(pattern) && classPart.Type.Namespace != null)
                {
                    _SubstituteRegex.Add(pattern, String.Format("$1new {0}.{1}$3", classPart.Type.Namespace, classPart.Type.Name));
                }

                List<Expression> arguments = new List<Expression>(classPart.Arguments.Count);
                foreach (Expression argument in classPart.Arguments)
                {
                    bool simplified;
                    arguments.Add(Simplify(argument, out simplified));
                }

                // A struct's default constructor shows up with a null Constructor.
                if (classPart.Constructor == null)
                {
                    return Expression.New(classPart.Type);
                }

                // Anonymous types carry Members; the overload with members keeps the property
                // mapping for printing.
                if (classPart.Members == null)
                {
                    return Expression.New(classPart.Constructor, arguments);
                }
                else
                {
                    return Expression.New(classPart.Constructor, arguments, classPart.Members);
                }
            }
            else if (part is UnaryExpression)
            {
                var convertPart = part as UnaryExpression;
                var operand = Simplify(convertPart.Operand, out isSimplified);
                if (isSimplified)
                {
                    isSimplified = true;
                    return BuildConstant(part);
                }

                if (convertPart.NodeType == ExpressionType.Convert && !convertPart.Type.IsAssignableFrom(operand.Type))
                {
                    // A Convert node to Int32 becomes Convert.ToInt32(operand), so the text parses
                    // again without cast syntax. It throws when Convert has no such overload. A
                    // conversion that needs no cast, such as int to int? or string to object, stays
                    // as it is.
                    var convertMethod = typeof(Convert).GetMethod("To" + convertPart.Type.Name, new Type[] { operand.Type });

                    if (convertMethod == null)
                    {
                        throw new EvalizerException(String.Format(
                            "Unable to find convert function for type '{0}' to type '{1}'.",
                            operand.Type, convertPart.Type));
                    }

                    this.CreateReplacePatternForStaticMethod(convertMethod);

                    return Expression.Call(convertMethod, operand);
                }
                else
                    return Expression.MakeUnary(convertPart.NodeType, operand, convertPart.Type, convertPart.Method);
            }
            else if (part is LambdaExpression)
            {
                var lambdaPart = part as LambdaExpression;

                // A LambdaExpression node has a delegate type, not an expression type, so this
                // checks the delegate's namespace.
                if (this.IsSimplifyType(lambdaPart))
                {
                    return BuildConstant(part);
                }

                bool bodySimplified;
                var body = Simplify(lambdaPart.Body, out bodySimplified);

                return Expression.Lambda(lambdaPart.Type, body, lambdaPart.Parameters);
            }
            else if (part is ParameterExpression)
            {
                return part;
            }
            else if (part == null)
            {
                return part;
            }
            else
            {
                // Any other node kind, like a conditional, is evaluated whole and printed as its
                // value.
                isSimplified = true;
                return BuildConstant(part);
            }
        }

        /// <summary>
        /// Creates a replace pattern for a static method call.
        /// </summary>
        /// <param name="method">The static method.</param>
        private void CreateReplacePatternForStaticMethod(MethodInfo method)
        {
            // "Max(" becomes "System.Math.Max(" unless a dot or a letter of a longer name comes
            // before it; the first method seen with a given name decides its prefix.
            string pattern = String.Format(@"([^\.\w]|^)({0})(\()", method.Name);
            if (!_SubstituteRegex.ContainsKey(pattern))
            {
                _SubstituteRegex.Add(pattern, String.Format("$1{0}.{1}.{2}$3", method.DeclaringType.Namespace, method.DeclaringType.Name, method.Name));
            }
        }

        /// <summary>
        /// Builds a constant for the given expression.
        /// </summary>
        /// <param name="expression">The expression that should be converted to a constant.</param>
        /// <returns>The constant that represent the expression.</returns>
        private Expression BuildConstant(Expression expression)
        {
            return BuildConstant(expression, false);
        }

        /// <summary>
        /// Builds a constant for the given expression.
        /// </summary>
        /// <param name="expression">The expression that should be converted to a constant.</param>
        /// <param name="isFromConstant">if set to true <paramref name="expression"/> is from a constant expression.</param>
        /// <returns>The constant that represent the expression.</returns>
        private Expression BuildConstant(Expression expression, bool isFromConstant)
        {
            var constant = expression as ConstantExpression;
            if (!isFromConstant)
            {
                // The value is computed by compiling and running the expression; the declared type
                // is lost, because Expression.Constant uses the runtime type of the value.
                constant = Expression.Constant(Evaluate(expression));
            }

            // DateTime is rebuilt as new DateTime(y, M, d, h, m, s, ms) so it prints as valid
            // code. Ticks below a millisecond and Kind are dropped.
            if (constant.Type == typeof(DateTime))
            {
                DateTime value = (DateTime)constant.Value;
                ConstructorInfo ctor = typeof(DateTime).GetConstructor(new Type[]
                {
                    typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int)
                });

                return Expression.New(ctor, new Expression[]
                {
                    Expression.Constant(value.Year),
                    Expression.Constant(value.Month),
                    Expression.Constant(value.Day),
                    Expression.Constant(value.Hour),
                    Expression.Constant(value.Minute),
                    Expression.Constant(value.Second),
                    Expression.Constant(value.Millisecond)
                });
            }
            else
            {
                if (constant.Type.IsEnum)
                {
                    // An enum value is printed by name; a name with no dot, "(" or letter around it
                    // gets the enum type as a prefix, such as "Monday" becoming
                    // "System.DayOfWeek.Monday".
                    string pattern = String.Format(@"([^\.\w]|^)({0})([^\.\(\w]|$)", constant.ToString());
                    if (!_SubstituteRegex.ContainsKey(pattern))
                    {
                        _SubstituteRegex.Add(pattern, String.Format("$1{0}.{1}.{2}$3", constant.Type.Namespace, constant.Type.Name, constant.ToString()));
                    }
                }


                return constant;
            }
        }

        /// <summary>
        /// Determines whether the specified expression is simple, i.e. is simplified.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>True if the expression is simple, false otherwise.</returns>
        private bool IsSimplifyType(Expression expression)
        {
            // Lambdas, quoted or not, are never treated as simple, so they stay printed.
            if (expression == null || expression is LambdaExpression || expression.Type.IsSubclassOf(typeof(LambdaExpression)))
            {
                return false;
            }

            Type t = expression.Type;
            if (expression is MethodCallExpression)
            {
                // Type of extensions methods is strange, so we miss to detect those, thus we use the ReflectedType.
                t = (expression as MethodCallExpression).Method.ReflectedType;
            }

            // A type counts as simple (to be evaluated) when it is anonymous or unknown; it counts
            // as known when its namespace matches exactly, its module file is listed, or the type
            // itself is added.
            return IsAnonymousType(t) || !(_NamespacePatterns.Contains(t.Namespace) || _Assemblies.Contains(t.Module.Name) || _Types.Contains(t));
        }

        /// <summary>
        /// Determines whether the specified type is an anonymous type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>True, if the type is an anonymous type, false otherwise.</returns>
        private bool IsAnonymousType(Type type)
        {
            // Compiler-generated types, such as anonymous types and closures, have names that
            // start with "<>".
            return type.Name.StartsWith("<>");
        }
    }
}
