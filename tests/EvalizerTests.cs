/*
 * Checks that Evalizer turns an expression tree back into source text that ExpressionEval can
 * parse again, and that the parsed text gives the same result. ParseBack registers the original
 * tree's ParameterExpression objects as the evaluator's parameters and compiles the result, so the
 * round trip keeps parameter names and types. Values captured from closures, and calls into types
 * the Evalizer has no lookup for, are printed as their computed values.
 */
using System;
using System.Linq.Expressions;
using ExpressionEvaluator;
using ExpressionEvaluator.Expceptions;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    /// <summary>
    /// Gives a static call whose printed form depends on whether Helper's type, namespace or
    /// assembly is registered with the Evalizer.
    /// </summary>
    public static class Helper
    {
        public static int Seven()
        {
            return 7;
        }
    }

    public class EvalizerTests
    {
        private static object ParseBack(string code, params ParameterExpression[] parameters)
        {
            var eval = new ExpressionEval(code);
            foreach (var parameter in parameters)
                eval.AddParam(parameter);
            return eval.EvalLambda().Compile();
        }

        [Fact]
        public void TreePrintsAsTextThatParsesBackToTheSameResult()
        {
            Expression<Func<int, int, int>> lambda = (x, y) => (Convert.ToInt32("2") + y * x) / (3 - 6 % x * Convert.ToInt32("31"));
            string code = new Evalizer().Evalize(lambda);

            // Every binary node is printed in its own brackets, and static calls get the
            // namespace-qualified type name.
            Assert.Equal("((System.Convert.ToInt32(\"2\") + (y * x)) / (3 - ((6 % x) * System.Convert.ToInt32(\"31\"))))", code);
            var back = (Func<int, int, int>)ParseBack(code, lambda.Parameters[0], lambda.Parameters[1]);
            // With x = 1 and y = 1: (2 + 1) / (3 - 0 * 31) = 3 / 3 = 1 on both sides.
            Assert.Equal(lambda.Compile()(1, 1), back(1, 1));
        }

        [Fact]
        public void ClosureDateAndEnumValuesPrintAsCode()
        {
            int i = 5;
            var date = new DateTime(2011, 7, 9, 1, 2, 3, 4);
            var day = DayOfWeek.Friday;
            var evalizer = new Evalizer();

            Assert.Equal("5", evalizer.Evalize<Func<int>>(() => i));
            string dateCode = evalizer.Evalize<Func<DateTime>>(() => date);
            // A captured DateTime prints as a constructor call with all seven parts down to
            // milliseconds, so it parses back to an equal value.
            Assert.Equal("new DateTime(2011, 7, 9, 1, 2, 3, 4)", dateCode);
            Assert.Equal(date, ((Func<DateTime>)ParseBack(dateCode))());
            string dayCode = evalizer.Evalize<Func<DayOfWeek>>(() => day);
            Assert.Equal("System.DayOfWeek.Friday", dayCode);
            Assert.Equal(day, ((Func<DayOfWeek>)ParseBack(dayCode))());
        }

        [Fact]
        public void CastsPrintAsConvertCalls()
        {
            var evalizer = new Evalizer();
            Assert.Equal("System.Convert.ToInt32(x)", evalizer.Evalize<Func<long, int>>(x => (int)x));
            // Lifting 5 to int? for the comparison prints in the tree's own Convert(...) form
            // rather than as a Convert call, so only the start of the text is checked.
            Assert.StartsWith("(n == Convert(5", evalizer.Evalize<Func<int?, bool>>(n => n == 5));
            // A cast to a class type has no printable form and throws EvalizerException.
            Assert.Throws<EvalizerException>(() => evalizer.Evalize<Func<object, EvalizerTests>>(x => (EvalizerTests)x));
        }

        [Fact]
        public void StaticMethodNamesInsideLongerNamesKeepTheirText()
        {
            Expression<Func<string, string, bool>> equals = (a, b) => String.Equals(a, b) == Object.ReferenceEquals(a, b);
            string code = new Evalizer().Evalize(equals);
            // Equals also occurs inside the name ReferenceEquals; both calls must keep their full
            // qualified text.
            Assert.Equal("(System.String.Equals(a, b) == System.Object.ReferenceEquals(a, b))", code);
            Assert.True(((Func<string, string, bool>)ParseBack(code, equals.Parameters[0], equals.Parameters[1]))("a", "a"));
        }

        [Fact]
        public void OnlyTypesOutsideTheLookupsAreComputed()
        {
            Expression<Func<int>> lambda = () => Helper.Seven() + 1;

            // Without a lookup, Helper.Seven() is run while printing and its result 7 is written
            // in; each of the four ways of registering Helper keeps the call as text.
            Assert.Equal("(7 + 1)", new Evalizer().Evalize(lambda));
            const string kept = "(ExpressionEvaluator.Tests.Helper.Seven() + 1)";
            Assert.Equal(kept, new Evalizer().AddLookupType(typeof(Helper)).Evalize(lambda));
            Assert.Equal(kept, new Evalizer().AddLookupTypes(new[] { typeof(Helper) }).Evalize(lambda));
            Assert.Equal(kept, new Evalizer().AddLookupNamespace("ExpressionEvaluator.Tests").Evalize(lambda));
            // EvalizeExpression takes the body alone, not the lambda, and the assembly is named by
            // its file name.
            Assert.Equal(kept, new Evalizer().AddLookupAssembly("ExpressionEvaluator.Tests.dll").EvalizeExpression(lambda.Body));
            // ParseBack adds no lookups, yet the fully qualified name resolves, giving 7 + 1 = 8.
            Assert.Equal(8, ((Func<int>)ParseBack(kept))());
        }

        [Fact]
        public void AnonymousTypeTextParsesBack()
        {
            string code = new Evalizer().Evalize<Func<object>>(() => new { A = 1, B = "x" });

            // The anonymous type prints under its generated type name with member assignments in
            // brackets, and parsing that text back builds an object that prints like the original.
            Assert.Equal("new <>f__AnonymousType0`2(A = 1, B = \"x\")", code);
            Assert.Equal("{ A = 1, B = x }", ((Delegate)ParseBack(code)).DynamicInvoke().ToString());
        }
    }
}
