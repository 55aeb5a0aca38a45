/*
 * Checks lambda arguments written in the evaluated text, such as x => x > 2, passed to instance
 * methods that take delegates and to extension methods registered with AddExtension. Linq builds
 * an evaluator with a List<int> parameter l and the System.Linq extensions for IEnumerable`1, and
 * List holds 1 to 4, so the expected numbers below follow from those four values. Further cases
 * cover outer parameters inside a lambda, extensions from two namespaces, threads loading
 * extensions at once, and an assembly whose dependency is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using ExpressionEvaluator;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    /// <summary>
    /// An extension method outside System.Linq, chained after a Linq call once its namespace is
    /// registered too; it sums the projected items and doubles the sum.
    /// </summary>
    public static class TestExtensions
    {
        public static int Twice(this IEnumerable<int> items, Func<int, int> select)
        {
            return items.Sum(select) * 2;
        }
    }

    public class LambdaArgumentTests
    {
        public class TestClass
        {
            public bool Test(Func<int, bool> test)
            {
                // Calls the delegate with 1, so x => x > 0 gives true.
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

            // Of 1 to 4 only 3 and 4 are above 2, so the count is 2.
            Assert.Equal(2, Linq("l.Where(x => x > 2).Count()").Eval<Func<List<int>, int>>().Compile()(List));
        }

        [Fact]
        public void ExtensionMethodsTakeTheReceiverAsFirstArgument()
        {
            Assert.Equal(new[] { 2, 4, 6, 8 }, Linq("l.Select(x => x * 2)").Eval<Func<List<int>, IEnumerable<int>>>().Compile()(List));
            // (1 + 2 + 3 + 4) * 10 = 100, and Where(x > 2).Sum() is 3 + 4 = 7.
            Assert.Equal(100, Linq("l.Sum(x => x * 10)").Eval<Func<List<int>, int>>().Compile()(List));
            Assert.Equal(7, Linq("l.Where(x => x > 2).Sum()").Eval<Func<List<int>, int>>().Compile()(List));
            var anonymous = Linq("l.Select(x => new { V = x })").EvalLambda().Compile().DynamicInvoke(List);
            Assert.Equal("{ V = 1 }", ((IEnumerable<object>)anonymous).First().ToString());
        }

        [Fact]
        public void LambdaBodySeesOuterParameters()
        {
            // n is declared after l, matching the delegate's argument order; with n = 1 the values
            // 2, 3 and 4 pass, giving 3.
            var eval = Linq("l.Where(x => x > n).Count()").AddParam<int>("n");
            Assert.Equal(3, eval.Eval<Func<List<int>, int, int>>().Compile()(List, 1));
        }

        [Fact]
        public void ExtensionsAreFoundByTheExtendedTypeName()
        {
            // An extension is registered by the type it extends; naming the static class
            // Enumerable finds no Where, and building the lambda throws.
            var byClassName = new ExpressionEval("l.Where(x => x > 2).Count()").AddParam<List<int>>("l").AddExtension("System.Linq", "Enumerable");
            Assert.Throws<Expceptions.EvalException>(() => byClassName.EvalLambda());

            // A second AddExtension adds to the first: Where keeps 3 and 4, Twice sums them with x
            // => x to 7 and doubles that to 14.
            var twoNamespaces = Linq("l.Where(x => x > 2).Twice(x => x)").AddExtension("ExpressionEvaluator.Tests", "IEnumerable`1");
            Assert.Equal(14, twoNamespaces.Eval<Func<List<int>, int>>().Compile()(List));
        }

        [Fact]
        public void ThreadsThatLoadTheSameExtensionsAtOnceAllFindThem()
        {
            // The barrier releases all eight threads together once each has built its evaluator,
            // so their first evaluations, and the extension loading in them, overlap.
            var start = new Barrier(8);
            var counts = new int[8];
            var threads = Enumerable.Range(0, 8).Select(i => new Thread(() =>
            {
                var eval = new ExpressionEval("q.Where(x => x > 2).Count()").AddParam<IQueryable<int>>("q").AddExtension("System.Linq", "IQueryable`1");
                start.SignalAndWait();
                // An exception leaves that thread's count at 0, so the final check reports it
                // instead of it being lost on the thread.
                try { counts[i] = eval.Eval<Func<IQueryable<int>, int>>().Compile()(List.AsQueryable()); }
                catch (Exception) { }
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            Assert.All(counts, count => Assert.Equal(2, count));
        }

        [Fact]
        public void ExtensionsAreFoundBesideAnAssemblyWithAMissingDependency()
        {
            // Writes two assemblies to a temporary folder, one deriving a type from the other,
            // then deletes the base assembly and loads the dependent one from bytes, so the
            // process holds an assembly whose dependency is missing.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var missing = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("MissingBase"), AssemblyBuilderAccess.Save, folder);
            var baseType = missing.DefineDynamicModule("MissingBase", "MissingBase.dll").DefineType("MissingBase.Base", TypeAttributes.Public).CreateType();
            missing.Save("MissingBase.dll");
            var dependent = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dependent"), AssemblyBuilderAccess.Save, folder);
            dependent.DefineDynamicModule("Dependent", "Dependent.dll").DefineType("Dependent.Derived", TypeAttributes.Public, baseType).CreateType();
            dependent.Save("Dependent.dll");
            File.Delete(Path.Combine(folder, "MissingBase.dll"));
            Assembly.Load(File.ReadAllBytes(Path.Combine(folder, "Dependent.dll")));
            Directory.Delete(folder, true);

            // ThenByDescending extends IOrderedEnumerable`1, so that type is registered as well.
            var ordered = Linq("l.OrderBy(x => x % 2).ThenByDescending(x => x)").AddExtension("System.Linq", "IOrderedEnumerable`1");
            // OrderBy(x % 2) puts evens first, and ThenByDescending orders each group from high to
            // low: 4, 2, then 3, 1.
            Assert.Equal(new[] { 4, 2, 3, 1 }, ordered.Eval<Func<List<int>, IEnumerable<int>>>().Compile()(List));
        }

        [Fact]
        public void EvalizedExtensionCallParsesBack()
        {
            Expression<Func<List<int>, int>> lambda = l => l.Where(x => x > 2).Count();
            string code = new Evalizer().AddLookupNamespace("System.Linq").Evalize(lambda);
            // The printed text is parsed back through the same Linq setup and must again count 3
            // and 4, giving 2.
            Assert.Equal(2, Linq(code).Eval<Func<List<int>, int>>().Compile()(List));
        }
    }
}
