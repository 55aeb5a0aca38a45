/*
 * Checks that text of the form new { ... } evaluates to an object with named properties, a
 * readable ToString, and equality and hash codes that follow member values, using the shared Run
 * helper from ExpressionEvalTests.
 */
using ExpressionEvaluator;
using Xunit;
using static ExpressionEvaluator.Tests.ExpressionEvalTests;

namespace ExpressionEvaluator.Tests
{
    public class AnonymousTypeTests
    {
        [Fact]
        public void NewAnonymousTypeIsBuiltWithValueSemantics()
        {
            object first = Run("new { A = 1, B = \"x\" }");
            object second = Run("new { A = 1, B = \"x\" }");

            Assert.Equal("{ A = 1, B = x }", first.ToString());
            Assert.Equal(1, first.GetType().GetProperty("A").GetValue(first, null));
            // Two separate evaluations of the same text must compare equal, so equality goes by
            // member values and not by reference.
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
        }

        [Fact]
        public void OtherValuesOrNullAreNotEqual()
        {
            object first = Run("new { A = 1, B = \"x\" }");

            Assert.NotEqual(first, Run("new { A = 2, B = \"x\" }"));
            Assert.NotEqual(first, Run("new { A = 1, B = \"y\" }"));
            Assert.False(first.Equals(null));
        }

        [Fact]
        public void MembersTakeValuesFromParameters()
        {
            var eval = new ExpressionEval("new { A = x + 1 }").AddParam<int>("x");
            // DynamicInvoke(4) binds x to 4, so A = 4 + 1 = 5.
            Assert.Equal("{ A = 5 }", eval.EvalLambda().Compile().DynamicInvoke(4).ToString());
        }
    }
}
