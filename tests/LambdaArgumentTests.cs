using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ExpressionEvaluator;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    public class LambdaArgumentTests
    {
        public class TestClass
        {
            public bool Test(Func<int, bool> test)
            {
                return test(1);
            }
        }

        private static readonly List<int> List = new List<int> { 1, 2, 3, 4 };

        private static ExpressionEval Linq(string code)
        {
            return new ExpressionEval(code).AddParam<List<int>>("l").AddExtension("System.Linq", "IEnumerable`1");
        }

        [Fact]
        public void LambdasGoToOwnMethodsAndToExtensionMethods()
        {
            var own = new ExpressionEval("t.Test(x => x > 0)").AddParam<TestClass>("t");
            Assert.True(own.Eval<Func<TestClass, bool>>().Compile()(new TestClass()));

            Assert.Equal(2, Linq("l.Where(x => x > 2).Count()").Eval<Func<List<int>, int>>().Compile()(List));
        }

        [Fact]
        public void ExtensionMethodsTakeTheReceiverAsFirstArgument()
        {
            Assert.Equal(new[] { 2, 4, 6, 8 }, Linq("l.Select(x => x * 2)").Eval<Func<List<int>, IEnumerable<int>>>().Compile()(List));
            Assert.Equal(100, Linq("l.Sum(x => x * 10)").Eval<Func<List<int>, int>>().Compile()(List));
            Assert.Equal(7, Linq("l.Where(x => x > 2).Sum()").Eval<Func<List<int>, int>>().Compile()(List));
            var anonymous = Linq("l.Select(x => new { V = x })").EvalLambda().Compile().DynamicInvoke(List);
            Assert.Equal("{ V = 1 }", ((IEnumerable<object>)anonymous).First().ToString());
        }

        [Fact]
        public void LambdaBodySeesOuterParameters()
        {
            var eval = Linq("l.Where(x => x > n).Count()").AddParam<int>("n");
            Assert.Equal(3, eval.Eval<Func<List<int>, int, int>>().Compile()(List, 1));
        }

        [Fact]
        public void ExtensionsAreFoundByTheExtendedTypeName()
        {
            var byClassName = new ExpressionEval("l.Where(x => x > 2).Count()").AddParam<List<int>>("l").AddExtension("System.Linq", "Enumerable");
            Assert.Throws<Expceptions.EvalException>(() => byClassName.EvalLambda());
        }

        [Fact]
        public void EvalizedExtensionCallParsesBack()
        {
            Expression<Func<List<int>, int>> lambda = l => l.Where(x => x > 2).Count();
            string code = new Evalizer().AddLookupNamespace("System.Linq").Evalize(lambda);
            Assert.Equal(2, Linq(code).Eval<Func<List<int>, int>>().Compile()(List));
        }
    }
}
