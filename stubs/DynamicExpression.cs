// Stand-in for Dynamic LINQ's System.Linq.Dynamic.DynamicExpression, which no package registry
// serves: only ParseLambda as the timing program calls it, handed on to the served
// System.Linq.Dynamic.Core.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace System.Linq.Dynamic
{
    public static class DynamicExpression
    {
        /// <summary>
        /// The program's texts call x.ToString(), which System.Linq.Dynamic.Core refuses on its
        /// own unless the config allows it.
        /// </summary>
        private static readonly ParsingConfig _Config = new ParsingConfig { AllowEqualsAndToStringMethodsOnObject = true };

        public static LambdaExpression ParseLambda(ParameterExpression[] parameters, Type resultType, string expression)
        {
            return DynamicExpressionParser.ParseLambda(_Config, parameters, resultType, expression);
        }
    }
}
