using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

using ExpressionEvaluator.Extended;

namespace ExpressionEvaluator
{
    /// <summary>
    /// Evaluate expression from given string.
    /// </summary>
    /// <example>
    /// new ExpressionEval("1+2*(2+3)").Eval&lt;Func&lt;int>>().Compile().Invoke();
    /// => 11
    /// </example>
    public class ExpressionEval
    {
        /// <summary>
        /// Gets or sets the code that will be parsed and evaluated.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Each entry is a namespace followed by ".{0}", optionally followed by ", assembly"; the
        /// "{0}" slot takes the type name when types are looked up.
        /// </summary>
        private List<string> _NamespacePatterns;
        private List<string> _Assemblies;
        private List<ExtensionInfo> _Extensions;
        
        /// <summary>
        /// Gets or sets the available parameters in expression.
        /// </summary>
        public List<ParameterExpression> Parameters { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionEval"/> class.
        /// </summary>
        public ExpressionEval()
        {
            this.Parameters = new List<ParameterExpression>();
            // The constructor always adds "System" right away, so the initial capacity of one is
            // filled at once.
            _NamespacePatterns = new List<string>(1); // The number is reserved automatically added namespaces.
            _Assemblies = new List<string>();
            _Extensions = new List<ExtensionInfo>();

            // Add default used namespaces and assemblies.
            this.AddLookupNamespace("System");
            // Added without a path, so this name is matched as given; further assemblies are
            // appended and duplicates are not filtered here.
            this.AddLookupAssembly("mscorlib.dll");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionEval"/> class with the specified code.
        /// </summary>
        /// <param name="code">The code that will be parsed and evaluated.</param>
        public ExpressionEval(string code)
            : this()
        {
            this.Code = code;
        }

        /// <summary>
        /// Set the code that will be parsed and evaluated.
        /// </summary>
        /// <param name="code">Code to be evaluated.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval SetCode(string code)
        {
            this.Code = code;
            return this;
        }

        /// <summary>
        /// Adds the specified parameter that will be available in expression.
        /// </summary>
        /// <param name="param">The parameter.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddParam(ParameterExpression param)
        {
            this.Parameters.Add(param);
            return this;
        }

        /// <summary>
        /// Adds the specified parameter that will be available in expression.
        /// </summary>
        /// <typeparam name="T">The type of parameter to add.</typeparam>
        /// <param name="paramName">Name of the parameter.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddParam<T>(string paramName)
        {
            this.Parameters.Add(Expression.Parameter(typeof(T), paramName));
            return this;
        }

        /// <summary>
        /// Adds the namespace that will be used to lookup types.
        /// </summary>
        /// <param name="namespaceName">Name of the namespace.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddLookupNamespace(string namespaceName)
        {
            // The null assembly makes the two-argument overload skip adding an assembly.
            this.AddLookupNamespace(namespaceName, null);
            return this;
        }

        /// <summary>
        /// Adds the namespace that will be used to lookup types.
        /// </summary>
        /// <param name="namespaceName">Name of the namespace.</param>
        /// <param name="assembly">The assembly from where the namespace orginate from;
        /// null if types are defined in external assemblies.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddLookupNamespace(string namespaceName, string assembly)
        {
            // We always want to match full namespace.
            namespaceName = namespaceName + ".{0}";
            // An assembly name also goes into the assembly list and is appended to the pattern, so
            // "X" with assembly "A" becomes "X.{0}, A".
            if (!String.IsNullOrEmpty(assembly))
            {
                this.AddLookupAssembly(assembly);
                namespaceName = namespaceName + ", " + assembly;
            }

            // Exact string match on the built pattern, so the same namespace with and without an
            // assembly gives two entries.
            if (!_NamespacePatterns.Contains(namespaceName))
            {
                _NamespacePatterns.Add(namespaceName);
            }

            return this;
        }

        /// <summary>
        /// Adds the extension definition to make the extension method availiable in expression.
        /// </summary>
        /// <param name="namespaceName">Name of the namespace in which the static class with extension methods reside.</param>
        /// <param name="extensionType">Name of the type that the extension methods extend (the type of their first parameter), such as "IEnumerable`1".</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddExtension(string namespaceName, string extensionType)
        {
            // Duplicates are kept; the extension resolver ignores repeated type names.
            _Extensions.Add(new ExtensionInfo { NamespaceName = namespaceName, TypeName = extensionType });
            return this;
        }

        /// <summary>
        /// Adds the assembly that will be searched when looking up types.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>The Expreession Evaulator.</returns>
        public ExpressionEval AddLookupAssembly(string assembly)
        {
            // Unlike the namespace list, this allows duplicates, and each Eval call adds the
            // calling assembly again.
            _Assemblies.Add(assembly);
            return this;
        }

        /// <summary>
        /// Builds the expression tree that represent the code.
        /// </summary>
        /// <returns>Expression that represents the code.</returns>
        internal Expression BuildTree()
        {
            // Parameters are copied to an array on every call, so parameters added later apply to
            // the next build only.
            return ExpressionTreeBuilder.BuildTree(EvalParser.ParseCode(this.Code), _NamespacePatterns, _Assemblies,
                _Extensions, this.Parameters.ToArray());
        }

        /// <summary>
        /// Create expression that is evaluted with to code supplied.
        /// </summary>
        /// <typeparam name="TDelegate">The type of delegate.</typeparam>
        /// <returns></returns>
        public Expression<TDelegate> Eval<TDelegate>()
        {
            // GetCallingAssembly is only meaningful when this method is not inlined into its
            // caller, which lets types from the calling code resolve; each call appends another
            // entry.
            this.AddLookupAssembly(Assembly.GetCallingAssembly().FullName);
            // The lambda takes the parameters in the order they were added, so TDelegate's
            // parameter list must match that order and those types.
            return Expression.Lambda<TDelegate>(this.BuildTree(), Parameters.ToArray());
        }

        /// <summary>
        /// Create expression that is evaluted with to code supplied.
        /// </summary>
        /// <returns></returns>
        public LambdaExpression EvalLambda()
        {
            // Same as Eval, but the delegate type is inferred from the parameters and the body
            // type.
            this.AddLookupAssembly(Assembly.GetCallingAssembly().FullName);
            return Expression.Lambda(this.BuildTree(), this.Parameters.ToArray());
        }
    }
}
