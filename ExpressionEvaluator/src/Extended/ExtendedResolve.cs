/*
 * Resolves a method call whose arguments may include lambdas written in the expression text, and
 * builds the matching Expression.Call. The static CreateExpression makes an instance and first
 * searches methods on the parent expression's type, then extension methods on that type and its
 * interfaces, throwing if neither matches. A candidate matches on parameter count, exact
 * non-lambda argument types and lambda arity. Building the call compiles each lambda body through
 * a child BuilderTree in GetLambda. GetLambda takes lambda parameter types from a single chosen
 * method or from a set of ambiguous candidates, narrows those candidates by return type and
 * records inferred generic arguments in _ArgumentsTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using ExpressionEvaluator.Expceptions;
using ExpressionEvaluator.BuilderTreeNode;

namespace ExpressionEvaluator.Extended
{
  /// <summary>Lambda resolver.</summary>
  internal class ExtendedResolve
  {
    private Expression _ParentExpression;
    /// <summary>
    /// Generic arguments inferred so far for ambiguous extension candidates, read by the position
    /// of a generic parameter in the method's list; seeded from the parent type and extended with
    /// each lambda's return type.
    /// </summary>
    private List<Type> _ArgumentsTypes = new List<Type>();
    private BuilderTree _Tree;
    private CodeBlock _FunctionName;
    private List<ParameterForLambdaResolve> _PredictedParameters;
    /// <summary>
    /// True when the chosen method is an extension method, so the parent expression becomes the
    /// first argument and parameter indices shift by one.
    /// </summary>
    private Boolean _UseExtensionsMethod;
    /// <summary>
    /// Method that will be called; stays null while several extension candidates remain in
    /// _AmbiguousMethods.
    /// </summary>
    private MethodInfo _RelatedMethod;
    /// <summary>
    /// Extension candidates kept when lookup could not settle on one method; GetLambda narrows
    /// them.
    /// </summary>
    private MethodInfo[] _AmbiguousMethods;

    private ExtendedResolve(Expression parent, BuilderTree tree, CodeBlock functionName, List<ParameterForLambdaResolve> predictedParameters)
    {
      _ParentExpression = parent;
      _Tree = tree;
      _FunctionName = functionName;
      _PredictedParameters = predictedParameters;
      _UseExtensionsMethod = false;
      _RelatedMethod = null;
    }

    /// <summary>Locate methods using the parent expression type.</summary>
		public Boolean LocateTypeFunction()
		{
			// Only methods with the exact name whose parameters match from index 0 are kept; more
			// than one match is an error rather than a choice.
			var methods = _ParentExpression.Type.GetMethods().Where((method) => method.Name == _FunctionName.Text && method.ReturnType != null).Where((method) => ParameterMatch(method, 0)).ToArray();

			if (methods.Length > 1)
        throw new EvalException(String.Format("Ambiguous methods for lambda resolve with name '{0}' and {1} input parameters found.", _FunctionName, _PredictedParameters.Count), _FunctionName);
			else if (methods.Length == 1)
			{
        _RelatedMethod = methods[0];
				return true;
			}

			return false;
		}

    /// <summary>Try to find extensions methods.</summary>
    private Boolean LocateExtensionFunction()
    {
      // The parent type comes first, so an extension found for the concrete type wins over one for
      // an interface.
      var types = new[] { _ParentExpression.Type }.Union(_ParentExpression.Type.GetInterfaces()).ToArray();

      var resolve = new ExtensionMethodResolver(_Tree.Extensions);

      for (Int32 i = 0; i < types.Length; i++)
      {
        // Lookup is by the simple name, which for a generic interface carries the arity suffix,
        // e.g. "IEnumerable`1".
        var classType = types[i].Name;

			  var extensionMethods = resolve.GetExtensionMethodsForType(classType);
			  
        if (extensionMethods != null)
			  {
				  // Index 0 is the extension's this-parameter, so ParameterMatch starts at 1; a
				  // non-generic candidate must take exactly the parent type there.
				  var methods = extensionMethods.Where((method) => method.Name == _FunctionName.Text && (method.IsGenericMethodDefinition || method.IsGenericMethod || method.GetParameters()[0].ParameterType == _ParentExpression.Type) && method.ReturnType != null).Where((method) => ParameterMatch(method, 1)).ToArray();
				  // Several candidates, or one with more than two generic arguments, cannot be
				  // closed from the parent type alone, so they are kept as ambiguous and their
				  // generic arguments are inferred while the lambdas are built.
				  if (methods.Length > 1 || (methods.Length == 1 && methods[0].GetGenericArguments().Length > 2))
				  {
            // Seed _ArgumentsTypes: a non-generic parent adds itself, an IGrouping<K,E> adds only
            // E, and any other generic type adds all its type arguments, e.g. List<Order> gives
            // [Order].
            var type = _ParentExpression.Type;
            if (!type.IsGenericType)
              _ArgumentsTypes.Add(type);
            else if (type.GetGenericTypeDefinition() == typeof(IGrouping<,>))
              _ArgumentsTypes.Add(type.GetGenericArguments()[1]);
            else
              foreach (var genType in type.GetGenericArguments())
                _ArgumentsTypes.Add(genType);
            _AmbiguousMethods = methods;
            _UseExtensionsMethod = true;
            return true;
				  }
				  else if (methods.Length == 1)
				  {
					  _RelatedMethod = methods[0];
					  _UseExtensionsMethod = true;
					  return true;
				  }
			  }
      }

      return false;
    }

    /// <summary>
    /// True when the method has exactly startIndex plus the predicted count of parameters and each
    /// predicted argument fits its slot: a lambda needs a delegate with one generic argument more
    /// than it has parameters (the return type), any other argument must have exactly the parameter
    /// type. Example: x =&gt; x.Total against Func&lt;T,TResult&gt; gives 2 == 1 + 1.
    /// </summary>
    private Boolean ParameterMatch(MethodInfo method, Int32 startIndex)
    {
			var parameters = method.GetParameters();
			if ((parameters.Length == (_PredictedParameters.Count + startIndex)))
			{
				Boolean found = true;
				for (Int32 x = startIndex; x < parameters.Length; x++)
				{
					var current = _PredictedParameters[x - startIndex];

					if (current.IsLambda)
					{
            Int32 length = parameters[x].ParameterType.GetGenericArguments().Length;

            // For Expression<Func<...>> the delegate's type arguments sit one level deeper.
            if (parameters[x].ParameterType.IsSubclassOf(typeof(LambdaExpression)))
              length = parameters[x].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length;
            
            if (length != (current.LambdaParameters.Length + 1))
						{
							found = false;
							break;
						}
					}
					else
					{
						if (parameters[x].ParameterType != current.NonLambdaParamExpression.Type)
						{
							found = false;
							break;
						}
					}
				}

				return found;
			}
			else
				return false;
    }

    /// <summary>Creates the expression to invoke the method.</summary>
    private Expression CreateExpression()
    {
      // Building lambdas can narrow _AmbiguousMethods and set _RelatedMethod, so the arguments
      // must be built before _RelatedMethod is read below.
      var middleExpressions = new List<Expression>();
			for (Int32 a = 0; a < _PredictedParameters.Count; a++)
			{
				var current = _PredictedParameters[a];
				if (!current.IsLambda)
					middleExpressions.Add(current.NonLambdaParamExpression);
				else
				{
					middleExpressions.Add(GetLambda(a, current));
				}
			}

      Expression resultExpression;
			if (_UseExtensionsMethod)
			{
				// The extension's this-argument is the parent expression.
				middleExpressions.Insert(0, _ParentExpression);

        // defType is the parent's generic interface whose definition has the same name as the
        // extension's first parameter type, else the parent type itself; its first type argument
        // is used as the element type.
        var interfaces = _ParentExpression.Type.GetInterfaces();
        var found = interfaces.FirstOrDefault((x) => x.IsGenericType && x.GetGenericTypeDefinition().Name == _RelatedMethod.GetParameters()[0].ParameterType.Name);
        Type defType;
        if (found != null)
          defType = found;
        else
          defType = _ParentExpression.Type;

				var method = _RelatedMethod;
        if (_RelatedMethod.IsGenericMethodDefinition)
				{
          // One generic parameter is closed with the element type; with more, the distinct type
          // arguments of all argument expressions are collected in order, and the element type is
          // appended if the list is still short.
          if (_RelatedMethod.GetGenericArguments().Length == 1)
          {
            method = _RelatedMethod.MakeGenericMethod(defType.GetGenericArguments()[0]);
          }
          else
          {
            List<Type> nargs = new List<Type>();
            foreach (var item in middleExpressions)
            {
              var args = item.Type.GetGenericArguments();
              foreach (var arg in args)
                if (!nargs.Contains(arg))
                  nargs.Add(arg);
            }

            if (nargs.Count < _RelatedMethod.GetGenericArguments().Length)
              nargs.Add(defType.GetGenericArguments()[0]);
            
            method = _RelatedMethod.MakeGenericMethod(nargs.ToArray());
          }
				}

        // Extension methods are static, so the call has no instance.
        resultExpression = Expression.Call(null, method, middleExpressions.ToArray());
			}
      else
        resultExpression = Expression.Call(_RelatedMethod.IsStatic ? null : _ParentExpression, _RelatedMethod, middleExpressions.ToArray());

      return resultExpression;
    }

    /// <summary>Method to compile and create the lambda expression.</summary>
    private Expression GetLambda(Int32 pos, ParameterForLambdaResolve parameter)
    {
      //IEnumerable<Test> -> Test => Action<IEnumerable<Test>,Action<Test>,Boolean> -> Unknown [Test] => Action<T1,Action<T2>,Boolean> -> Unknown
      var lambdaParameterExpressions = new List<ParameterExpression>();

			// A known method with at most two generic arguments supplies the parameter types
			// directly; otherwise every ambiguous candidate is checked, and all must give the same
			// type for each lambda parameter or the call is reported as ambiguous.
			if (_RelatedMethod != null && (_RelatedMethod.GetGenericArguments().Length <= 2))
			{
				lambdaParameterExpressions = GetLambdaParametersFromRelatedMethod(pos, parameter);
			}
			else
			{
        foreach (MethodInfo method in _AmbiguousMethods)
        {
          var methodGenericParameters = method.GetGenericArguments();
          // pos + 1 skips the extension's this-parameter.
          var type = method.GetParameters()[pos + 1].ParameterType;
          if (type.IsSubclassOf(typeof(LambdaExpression)))
            type = type.GetGenericArguments()[0];
          var lambdaParameters = type.GetGenericArguments();

          for (Int32 x = 0; x < parameter.LambdaParameters.Length; x++)
          {
            Type paramType;
            if (lambdaParameters[x].IsGenericParameter) {
              // A generic lambda parameter type is mapped through its position among the method's
              // generic parameters to the type already inferred in _ArgumentsTypes; a position not
              // yet inferred is an error.
              Int32 y = FindIndex(methodGenericParameters, lambdaParameters[x]);

              if (y < 0 || y >= _ArgumentsTypes.Count)
                throw new EvalException(String.Format("Ambiguous methods for lambda resolve with name '{0}' and {1} input parameters found.", _FunctionName, _PredictedParameters.Count), _FunctionName);
              
              paramType = _ArgumentsTypes[y];
            }
            else
            {
              paramType = lambdaParameters[x];
            }

            // The first candidate creates the parameter; later candidates must agree on its type.
            if (lambdaParameterExpressions.Count == x) {
              lambdaParameterExpressions.Add(Expression.Parameter(paramType, parameter.LambdaParameters[x]));
            }
            else {
              if (lambdaParameterExpressions[x].Type != paramType)
                throw new EvalException(String.Format("Ambiguous methods for lambda resolve with name '{0}' and {1} input parameters found.", _FunctionName, _PredictedParameters.Count), _FunctionName);
            }
          }
        }
			}

      // The body is generated by a child tree that sees the outer parameters plus the new lambda
      // parameters, with the same namespaces, assemblies and extensions.
      var tree = new BuilderTree(_Tree.LookupNamespaces, _Tree.LookupAssemblies, _Tree.Extensions, _Tree.Parameters.Union(lambdaParameterExpressions).ToArray());

      tree.Root = parameter.LambdaNode.Nodes[1]; //0 position is parameter of lambda expression, 1 position is lambda expression body
      var result = Expression.Lambda(tree.GenerateExpression(), lambdaParameterExpressions.ToArray());

      // While still ambiguous, candidates whose delegate returns a concrete type different from
      // the lambda's actual return type are dropped, as are parameters that are neither Func nor
      // Expression; generic return types are kept.
      if (_RelatedMethod == null)
			{
				if (_AmbiguousMethods.Length > 1)
					_AmbiguousMethods = _AmbiguousMethods.Where(method => 
					{
						Type funcType = method.GetParameters()[pos + 1].ParameterType;
						if (funcType.IsSubclassOf(typeof(LambdaExpression)))
						{
							funcType = funcType.GetGenericArguments()[0];
							Type methodReturnType = funcType.GetGenericArguments().Last();
							if (methodReturnType.IsGenericParameter)
								return true;
							else
								return methodReturnType == result.Type.GetGenericArguments().Last();  
						}
            else if (funcType.Name.StartsWith("Func`"))
            {
              Type methodReturnType = funcType.GetGenericArguments().Last();
              if (methodReturnType.IsGenericParameter)
                return true;
              else
                return methodReturnType == result.Type.GetGenericArguments().Last();
            }
            else
              return false;
					}).ToArray();
				
				// A single survivor becomes the chosen method, so later lambdas can take their
				// types from its signature.
				if (_AmbiguousMethods.Length == 1)
				{
					_RelatedMethod = _AmbiguousMethods[0];
				}

				// rType is the lambda's return type, recorded as the next inferred generic
				// argument when surviving candidates return a generic type; two candidates giving
				// different types is an error. E.g. Select with x => x.Name appends String after
				// the seeded element type.
				Type rType = null; 
				foreach (MethodInfo method in _AmbiguousMethods) {
					Type funcType = method.GetParameters()[pos + 1].ParameterType;
					if (funcType.IsSubclassOf(typeof(LambdaExpression))) 
					{
						funcType = funcType.GetGenericArguments()[0];
						Type methodReturnType = funcType.GetGenericArguments().Last();
						Type lambdaReturnType = result.Type.GetGenericArguments().Last();
						if (methodReturnType.IsGenericParameter || methodReturnType.IsGenericType)
						{
							if (rType == null)
								rType = lambdaReturnType;
							else if (rType != lambdaReturnType) {
								throw new EvalException(String.Format("Ambiguous methods for lambda resolve with name '{0}' and {1} input parameters found.", _FunctionName, _PredictedParameters.Count), _FunctionName);
							}
						}
					}
					else 
					{
						Type methodReturnType = funcType.GetGenericArguments().Last();
						Type lambdaReturnType = result.Type.GetGenericArguments().Last();

						if (methodReturnType.IsGenericParameter)
						{
							if (rType == null)
								rType = lambdaReturnType;
							else if (rType != lambdaReturnType) {
					 			throw new EvalException(String.Format("Ambiguous methods for lambda resolve with name '{0}' and {1} input parameters found.", _FunctionName, _PredictedParameters.Count), _FunctionName);
					 		}
						}
					}
				}

        _ArgumentsTypes.Add(rType);
			}

      return result;
    }

    /// <summary>
    /// Linear search for the position of type in types, or -1 when absent.
    /// </summary>
    private static Int32 FindIndex(Type[] types, Type type)
    {
      for (Int32 x = 0; x < types.Length; x++)
      {
        if (types[x] == type)
          return x;
      }

      return -1;
    }

    /// <summary>Get lambda parameters from the found method using generics</summary>
    private List<ParameterExpression> GetLambdaParametersFromRelatedMethod(Int32 pos, ParameterForLambdaResolve parameter)
    {
      var result = new List<ParameterExpression>();
      
      // Parameter types are the delegate's generic arguments; for extension methods the index
      // skips the this-parameter.
      var lambdaParameters = _RelatedMethod.GetParameters()[_UseExtensionsMethod ? pos + 1 : pos].ParameterType.GetGenericArguments();
      for (Int32 x = 0; x < parameter.LambdaParameters.Length; x++)
			{
        Type type = lambdaParameters[x];
		    
        // A null FullName marks an open generic parameter; it is replaced by the first type
        // argument of the parent's matching generic interface, e.g. Customer for a List<Customer>
        // parent matched through IEnumerable`1.
        if (_UseExtensionsMethod && lambdaParameters[x].FullName == null)
			  {
          var interfaces = _ParentExpression.Type.GetInterfaces();
          var found = interfaces.FirstOrDefault((y) => y.IsGenericType && y.GetGenericTypeDefinition().Name == _RelatedMethod.GetParameters()[0].ParameterType.Name);
				  Type defType;
          if (found != null)
					  defType = found;
				  else
					  defType = _ParentExpression.Type;
				  
          type = defType.GetGenericArguments()[0];
			  }

        result.Add(Expression.Parameter(type, parameter.LambdaParameters[x]));
			}

      return result;
    }

    /// <summary>Determine whenever this is a lambda resolve and resolves methods from generated expression.</summary>
    internal static Expression CreateExpression(Expression parent, BuilderTree tree, CodeBlock functionName, List<ParameterForLambdaResolve> predictedParameters)
    {
      // Methods on the parent type win; extension methods are tried only when none match.
      var resolve = new ExtendedResolve(parent, tree, functionName, predictedParameters);

      if (!resolve.LocateTypeFunction())
      {
        if (!resolve.LocateExtensionFunction())
        {
          throw new EvalException(String.Format("Unable to locate method/extensions method for lambda resolve with name '{0}' and {1} input parameters found.", functionName, predictedParameters.Count), functionName);
        }
      }

      return resolve.CreateExpression();
    }
  }
}
