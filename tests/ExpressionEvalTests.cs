/*
 * Checks the main path of ExpressionEval: text plus declared parameters becomes a lambda
 * expression, which the tests compile and invoke. Run covers parameterless text and is shared with
 * other test classes; it uses DynamicInvoke, so the result comes back boxed and is compared by
 * both value and type. The cases cover operator priority, literals and their suffixes, members and
 * calls on parameters and types, type lookup and indexers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExpressionEvaluator;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    public class ExpressionEvalTests
    {
        internal static object Run(string code)
        {
            return new ExpressionEval(code).EvalLambda().Compile().DynamicInvoke();
        }

        [Fact]
        public void TextBecomesALambdaOverItsParameters()
        {
            var eval = new ExpressionEval("x * y + 3 + 4").AddParam<int>("x").AddParam<int>("y");
            // Parameters are added in the order x then y, matching Func<int, int, int>, so 6 * 7 +
            // 3 + 4 = 49.
            Assert.Equal(49, eval.Eval<Func<int, int, int>>().Compile()(6, 7));

            // SetCode replaces the text and keeps the declared parameters; with x = y = 1: (2 + 1)
            // / (6 / 2 - 0 * 31) = 3 / 3 = 1.
            eval.SetCode("(Convert.ToInt32(\"2\") + (y * x)) / ((2 + 4) / 2 - 6 % x * Convert.ToInt32(\"31\"))");
            Assert.Equal(1, eval.Eval<Func<int, int, int>>().Compile()(1, 1));
        }

        [Fact]
        public void OperatorsGoByPriorityThenLeftToRight()
        {
            // Equal priorities group from the left: (10 - 2) - 3 = 5, where right grouping would
            // give 11.
            Assert.Equal(5, Run("10 - 2 - 3"));
            Assert.Equal(14, Run("2 + 3 * 4"));
            Assert.Equal(10, Run("2 * 3 + 4"));
            // & binds before ^, which binds before |: 6 & 3 = 2, 2 ^ 1 = 3, 3 | 8 = 11.
            Assert.Equal(11, Run("6 & 3 ^ 1 | 8"));
            Assert.Equal(true, Run("1 < 2 && 3 >= 3 || 1 != 1"));
            // A single = is accepted as equality.
            Assert.Equal(true, Run("2 = 2"));
        }

        [Fact]
        public void UnaryMinusAndNegation()
        {
            Assert.Equal(-3, Run("-5 + 2"));
            // A minus right after an operator is unary, so 2 * -3 is -6.
            Assert.Equal(-6, Run("2 * -3"));
            Assert.Equal(true, Run("!(1 > 2)"));
        }

        [Fact]
        public void NumberSuffixesGiveTheirTypesAndMixedTypesWiden()
        {
            // Results are boxed, so the expected literal's type must match exactly: 5l * 2 widens
            // 2 to long and gives 10L, not the int 10.
            Assert.Equal(10L, Run("5l * 2"));
            Assert.Equal(3.5, Run("1 + 2.5"));
            Assert.Equal(1.5f, Run("1.5f"));
            Assert.Equal(1.5, Run("1.5d"));
            Assert.Equal((byte)2, Run("2b"));
            Assert.Equal((ushort)2, Run("2us"));
            Assert.Equal((short)2, Run("2s"));
            Assert.Equal(2u, Run("2u"));
            Assert.Equal(2ul, Run("2ul"));
        }

        [Fact]
        public void StringsAndKeywordConstants()
        {
            // In the evaluated text, a backslash before a quote or before another backslash gives
            // that character alone, so the joined result is a"bc\d.
            Assert.Equal("a\"bc\\d", Run("\"a\\\"b\" + \"c\\\\d\""));
            Assert.Equal(false, Run("true && false"));
            Assert.Null(Run("null"));
        }

        [Fact]
        public void MembersAndCallsOnParametersAndTypes()
        {
            var lambda = new ExpressionEval("s.Length.ToString() + x.ToString()").AddParam<string>("s").AddParam<int>("x");
            // s.Length is 3 for "abc" and x is 42, so the two strings join to "342" rather than
            // adding as numbers.
            Assert.Equal("342", lambda.Eval<Func<string, int, string>>().Compile()("abc", 42));

            Assert.Equal(Math.PI, Run("Math.PI"));
            Assert.Equal(7, Run("Math.Max(3, 7)"));
            // Math resolves by its short name and System.Math by its full name, with no lookup
            // added.
            Assert.Equal(3, Run("System.Math.Min(3, 7)"));
            Assert.Equal("2011-07-09", Run("new DateTime(2011, 7, 9).ToString(\"yyyy-MM-dd\")"));
        }

        [Fact]
        public void ANameThatEndsAChainAfterACallIsReadFromThatCall()
        {
            Func<string, string, object> onS = (code, s) => new ExpressionEval(code).AddParam<string>("s").EvalLambda().Compile().DynamicInvoke(s);
            // After a call, a trailing member name is read from that call's result: " ab ".Trim()
            // is "ab", length 2, plus 1 is 3; " hello ".Trim().Length is 5, which is above 2.
            Assert.Equal(4, onS("s.ToString().Length", "abcd"));
            Assert.Equal(3, onS("s.Trim().Length + 1", " ab "));
            Assert.Equal(5, onS("Math.Max(s.Trim().Length, 2)", " hello "));
            Assert.Equal(2011, Run("new DateTime(2011, 7, 9).Year"));

            // AddExtension takes the namespace and the extended type's reflection name,
            // IEnumerable`1 here, so Select and First bind as extension methods; the first element
            // 4 gives A = 8.
            var first = new ExpressionEval("l.Select(x => new { A = x * 2 }).First().A").AddParam<List<int>>("l").AddExtension("System.Linq", "IEnumerable`1");
            Assert.Equal(8, first.EvalLambda().Compile().DynamicInvoke(new List<int> { 4, 5 }));
        }

        [Fact]
        public void TypesAreFoundThroughLookupNamespacesAndAssemblies()
        {
            // AddLookupNamespace names the namespace and the assembly holding it, so the short
            // name Enumerable resolves; AddLookupAssembly alone lets the fully qualified name
            // resolve.
            var range = new ExpressionEval("Enumerable.Range(1, 3)").AddLookupNamespace("System.Linq", "System.Core");
            Assert.Equal(new[] { 1, 2, 3 }, (IEnumerable<int>)range.EvalLambda().Compile().DynamicInvoke());

            var qualified = new ExpressionEval("System.Linq.Enumerable.Range(1, 3)").AddLookupAssembly("System.Core");
            Assert.Equal(new[] { 1, 2, 3 }, (IEnumerable<int>)qualified.EvalLambda().Compile().DynamicInvoke());
        }

        [Fact]
        public void IndexersTakeOneOrSeveralIndexesAndChain()
        {
            var x = new ExpressionEval("x[0] + Math.Max(x[0], x[1])").AddParam<int[]>("x");
            // x[0] is 3 and the larger of 3 and 9 is 9, giving 12.
            Assert.Equal(12, x.Eval<Func<int[], int>>().Compile()(new[] { 3, 9 }));

            var text = new ExpressionEval("x[0].ToString()").AddParam<int[]>("x");
            Assert.Equal("3", text.Eval<Func<int[], string>>().Compile()(new[] { 3, 9 }));

            // Comma-separated indexes address a multidimensional array: a[1,0] is row 1, column 0,
            // which is 3.
            var a = new ExpressionEval("a[1,0]").AddParam<int[,]>("a");
            Assert.Equal(3, a.Eval<Func<int[,], int>>().Compile()(new[,] { { 1, 2 }, { 3, 4 } }));

            // Brackets chain: x[1] is the array {7}, and its element 0 is 7.
            var jagged = new ExpressionEval("x[1][0]").AddParam<int[][]>("x");
            Assert.Equal(7, jagged.Eval<Func<int[][], int>>().Compile()(new[] { new[] { 1 }, new[] { 7 } }));

            // An index can follow a call: splitting "a b" on a space gives {"a", "b"}, and index 1
            // is "b".
            var split = new ExpressionEval("s.Split(c)[1]").AddParam<string>("s").AddParam<char[]>("c");
            Assert.Equal("b", split.Eval<Func<string, char[], string>>().Compile()("a b", new[] { ' ' }));
        }
    }
}
