/*
 * Benchmarks several ways of producing the same set of LINQ expression trees and prints the
 * elapsed milliseconds for each. Main runs ten rounds, and each round calls five measurers in a
 * fixed order: compiler-built or hand-built trees, string parsing with ExpressionEval, string
 * parsing with System.Linq.Dynamic, XML deserialization of EditableExpression wrappers, and a
 * round trip that turns a tree into source text with Evalizer and parses it back. Each measurer
 * keeps its own list and stopwatch, so the only thing they share is the round number passed in.
 * Two measurers also scan the finished trees for the text "Error" and pause on a match.
 */
namespace ExpressionEvalPerformanceTest
{
    using System;
    using System.IO;
    using System.Linq.Expressions;
    using System.Collections.Generic;
    using ExpressionEvaluator;
    using System.Xml.Serialization;
    using System.Xml;
    using System.Text;
    using System.Diagnostics;
    using ExpressionBuilder;

    class Program
    {
        /// <summary>
        /// Every one of the ten rounds repeats all five measurements, so rounds after the first run
        /// after one-time costs such as type loading and JIT compilation of the libraries have
        /// already been paid; the final ReadKey holds the console open.
        /// </summary>
        static void Main(string[] args)
        {

            for (int i = 0; i < 10; i++)
            {
                Console.WriteLine("Run number: " + i);
                
                // The call order is fixed, so each measurer after the first runs in a process that
                // earlier measurers have already warmed up.
                MeasureNormal(i);
                MeasureExpressionEval(i);
                MeasureDynamicLibrary(i);
                MeasureDeserialization(i);
                MeasureEvalizerWithExpressionEval(i);
            }

            Console.ReadKey();
        }


        #region Normal

        /// <summary>
        /// Times the baseline: trees written as C# lambdas are built at run time by
        /// compiler-generated code, and the rest are assembled by hand through the Expression
        /// factory methods to mirror the strings the parsing measurers use. The stopwatch also
        /// covers the validation loop that renders every tree with ToString.
        /// </summary>
        static void MeasureNormal(int i)
        {
            List<LambdaExpression> lambdaList = new List<LambdaExpression>();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The lambda captures the round number, so the tree holds a closure field access
            // rather than a constant, whereas the parsers receive i as literal text; the same
            // entry is added twice, giving eleven trees in all.
            lambdaList.Add(GetNormalLambda<Func<int>>(() => i));
            lambdaList.Add(GetNormalLambda<Func<int>>(() => i));
            lambdaList.Add(GetNormalLambda<Func<int, string>>(x => x.ToString()));
            ParameterExpression paramX = Expression.Parameter(typeof(Int32), "x");
            ParameterExpression paramY = Expression.Parameter(typeof(Int32), "y");
            // Hand-built form of x * y + 3 + 4, nested left to right as ((x * y) + 3) + 4; with x
            // = 2 and y = 5 it evaluates to 17.
            lambdaList.Add(GetNormalLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Add(Expression.Add(Expression.Multiply(paramX, paramY), Expression.Constant(3, typeof(Int32))), Expression.Constant(4, typeof(Int32)))
                , new ParameterExpression[] { paramX, paramY })));
            // The string versions write the divisor as (2 + 4) / 2 - ..., while here it is already
            // the folded 3; the Convert.ToInt32 calls stay as method-call nodes. With x = 1 and y
            // = 1: (2 + 1) / (3 - 0 * 31) = 1.
            lambdaList.Add(GetNormalLambda<Func<int, int, int>>((x, y) => (Convert.ToInt32("2") + y * x) / (3 - 6 % x * Convert.ToInt32("31"))));
            lambdaList.Add(GetNormalLambda<Func<int, string>>(x => x.ToString().ToString()));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            lambdaList.Add(GetNormalLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Multiply(paramX, paramY),
                    new ParameterExpression[] { paramX, paramY })));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            // Hand-built form of x / y / 2 % 1 + y * x / 2 + 4 / 2 - 6 % x * 3 with C# precedence
            // applied and 4 / 2 already reduced to the constant 2. Trace with x = 4 and y = 2: (4
            // / 2 / 2) % 1 = 0, (2 * 4) / 2 = 4, 0 + 4 + 2 = 6, (6 % 4) * 3 = 6, so the result is
            // 0.
            lambdaList.Add(GetNormalLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Subtract(Expression.Add(Expression.Add(Expression.Modulo(Expression.Divide(Expression.Divide(paramX, paramY), Expression.Constant(2, typeof(Int32))), Expression.Constant(1, typeof(Int32))), Expression.Divide(Expression.Multiply(paramY, paramX), Expression.Constant(2, typeof(Int32)))), Expression.Constant(2, typeof(Int32))), Expression.Multiply(Expression.Modulo(Expression.Constant(6, typeof(Int32)), paramX), Expression.Constant(3, typeof(Int32))))
                , new ParameterExpression[] { paramX, paramY })));
            // paramX is reassigned to a string-array parameter, so the same variable now carries a
            // different type.
            paramX = Expression.Parameter(typeof(String[]), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            // Mirrors ((Convert.ToInt32(x[0].ToString()) + Convert.ToInt32(x[1])) + y). The
            // exact-signature GetMethod lookups pick the string overload of ToInt32 and the
            // parameterless object.ToString. With x = {"1", "2"} and y = 3 the value is 6.
            lambdaList.Add(GetNormalLambda<Func<String[], Int32, Int32>>(Expression.Lambda<Func<String[], Int32, Int32>>(Expression.Add(Expression.Add(Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.Call(Expression.ArrayIndex(paramX, Expression.Constant(0, typeof(Int32))), typeof(System.Object).GetMethod("ToString", new Type[] { })))
                , Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.ArrayIndex(paramX, Expression.Constant(1, typeof(Int32)))))
                , paramY), new ParameterExpression[] { paramX, paramY })));
            // Parameterless tree that builds a DateTime through its three-int constructor from
            // constant arguments and calls ToString("d") on it, so the resulting text depends on
            // the current culture.
            lambdaList.Add(GetNormalLambda<Func<String>>(Expression.Lambda<Func<String>>(Expression.Call(Expression.New(typeof(System.DateTime).GetConstructor(new Type[] { typeof(System.Int32)
                , typeof(System.Int32), typeof(System.Int32) })
                , Expression.Constant(2009, typeof(Int32)), Expression.Constant(1, typeof(Int32)), Expression.Constant(1, typeof(Int32))), typeof(System.DateTime).GetMethod("ToString", new Type[] { typeof(System.String) })
                , Expression.Constant("d", typeof(String))), new ParameterExpression[] { })));
            // The baseline stores () => true directly, while the string measurers parse (5 > 2) ||
            // (5 < 2), which yields the same value.
            lambdaList.Add(GetNormalLambda<Func<Boolean>>(() => true));
            int count = 0;
            foreach (var lambda in lambdaList)
            {
                count++;
                // Any tree whose text contains Error is reported with its 1-based position, and
                // the run waits for a key; the stopwatch is still running, so that wait is counted
                // in the printed time.
                if (lambda.ToString().Contains("Error"))
                {
                    Console.WriteLine();
                    Console.WriteLine(string.Format("Incorrect expression: {0}. Number: {1}.", lambda.ToString(), count));
                    Console.ReadKey();
                }
            }
            sw.Stop();
            Console.WriteLine(string.Format("Normal lambda expression creation finished in {0} ms.", sw.ElapsedMilliseconds));
            
        }

        /// <summary>
        /// Identity helper: the compiler turns a lambda argument into an
        /// Expression&lt;TDelegate&gt;, and returning it as LambdaExpression lets compiler-built
        /// and hand-built trees share one list.
        /// </summary>
        private static LambdaExpression GetNormalLambda<TDelegate>(Expression<TDelegate> lambda)
        {
            return lambda;
        }

        #endregion
        #region ExpressionEval.NET

        /// <summary>
        /// Times parsing of C# source strings by ExpressionEval, each with freshly created
        /// parameter objects. There is no Error scan here, so only construction time is measured.
        /// </summary>
        static void MeasureExpressionEval(int i)
        {
            
            List<LambdaExpression> lambdaList = new List<LambdaExpression>();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // This string is identical to the fifth entry; its divisor (2 + 4) / 2 - 6 % x * 31
            // reduces to 3 - (6 % x) * 31, the same as the baseline tree. Parameters are passed as
            // x then y to match Func<int, int, int>.
            lambdaList.Add(GetLambdaFromEval<Func<int, int, int>>("(Convert.ToInt32(\"2\") + (y * x)) / ((2 + 4) / 2 - 6 % x * Convert.ToInt32(\"31\"))", Expression.Parameter(typeof(int), "x"),
                Expression.Parameter(typeof(int), "y")));
            // The round number becomes source text, so in round 3 the parser reads the literal "3"
            // instead of a captured variable.
            lambdaList.Add(GetLambdaFromEval<Func<Int32>>(i.ToString()));
            lambdaList.Add(GetLambdaFromEval<Func<int, string>>("x.ToString()", Expression.Parameter(typeof(int), "x")));
            lambdaList.Add(GetLambdaFromEval<Func<Int32, Int32, Int32>>("x * y + 3 + 4", Expression.Parameter(typeof(Int32), "x"), Expression.Parameter(typeof(Int32), "y")));
            lambdaList.Add(GetLambdaFromEval<Func<int, int, int>>("(Convert.ToInt32(\"2\") + (y * x)) / ((2 + 4) / 2 - 6 % x * Convert.ToInt32(\"31\"))", Expression.Parameter(typeof(Int32), "x"), Expression.Parameter(typeof(Int32), "y")));
            lambdaList.Add(GetLambdaFromEval<Func<int, string>>("x.ToString().ToString()", Expression.Parameter(typeof(Int32), "x")));
            lambdaList.Add(GetLambdaFromEval<Func<Int32, Int32, Int32>>("x * y", Expression.Parameter(typeof(Int32), "x"), Expression.Parameter(typeof(Int32), "y")));
            lambdaList.Add(GetLambdaFromEval<Func<Int32, Int32, Int32>>("x / y / 2 % 1 + y * x / 2 + 4 / 2 - 6 % x * 3", Expression.Parameter(typeof(Int32), "x"), Expression.Parameter(typeof(Int32), "y")));
            lambdaList.Add(GetLambdaFromEval<Func<String[], Int32, Int32>>("((Convert.ToInt32(x[0].ToString()) + Convert.ToInt32(x[1])) + y)", Expression.Parameter(typeof(String[]), "x"), Expression.Parameter(typeof(Int32), "y")));
            // No parameters are passed, so the params array arrives empty and nothing is
            // registered.
            lambdaList.Add(GetLambdaFromEval<Func<String>>("new DateTime(2009, 1, 1).ToString(\"d\")"));
            // Parses to a boolean expression that evaluates to true: 5 > 2 holds, so || does not
            // need its right operand.
            lambdaList.Add(GetLambdaFromEval<Func<Boolean>>("(5 > 2) || (5 < 2)"));

            sw.Stop();
            Console.WriteLine(string.Format("Expression eval creation finished in {0} ms.", sw.ElapsedMilliseconds));
        }

        #endregion
        #region ExpressionEval.NET With Evalizer

        /// <summary>
        /// Times a round trip: each tree is turned back into source text by Evalizer and reparsed
        /// by ExpressionEval with the tree's own parameters, followed by the same Error scan as the
        /// baseline. A new Evalizer is built inside every call, so its setup cost is part of the
        /// reported figure.
        /// </summary>
        static void MeasureEvalizerWithExpressionEval(int i)
        {
            List<LambdaExpression> lambdaList = new List<LambdaExpression>();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            lambdaList.Add(GetLambdaFromEvalizer<Func<Int32>>(() => i));
            // This entry bypasses Evalizer and parses the round number as text directly, unlike
            // the captured () => i in the first entry.
            lambdaList.Add(GetLambdaFromEval<Func<Int32>>(i.ToString()));
            lambdaList.Add(GetLambdaFromEvalizer<Func<int, string>>(x => x.ToString()));
            ParameterExpression paramX = Expression.Parameter(typeof(Int32), "x");
            ParameterExpression paramY = Expression.Parameter(typeof(Int32), "y");
            lambdaList.Add(GetLambdaFromEvalizer<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Add(Expression.Add(Expression.Multiply(paramX, paramY), Expression.Constant(3, typeof(Int32))), Expression.Constant(4, typeof(Int32)))
                , new ParameterExpression[] { paramX, paramY })));
            lambdaList.Add(GetLambdaFromEvalizer<Func<int, int, int>>((x, y) => (Convert.ToInt32("2") + y * x) / (3 - 6 % x * Convert.ToInt32("31"))));
            lambdaList.Add(GetLambdaFromEvalizer<Func<int, string>>(x => x.ToString().ToString()));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            lambdaList.Add(GetLambdaFromEvalizer<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Multiply(paramX, paramY),
                    new ParameterExpression[] { paramX, paramY })));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            lambdaList.Add(GetLambdaFromEvalizer<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Subtract(Expression.Add(Expression.Add(Expression.Modulo(Expression.Divide(Expression.Divide(paramX, paramY), Expression.Constant(2, typeof(Int32))), Expression.Constant(1, typeof(Int32))), Expression.Divide(Expression.Multiply(paramY, paramX), Expression.Constant(2, typeof(Int32)))), Expression.Constant(2, typeof(Int32))), Expression.Multiply(Expression.Modulo(Expression.Constant(6, typeof(Int32)), paramX), Expression.Constant(3, typeof(Int32))))
                , new ParameterExpression[] { paramX, paramY })));
            paramX = Expression.Parameter(typeof(String[]), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            lambdaList.Add(GetLambdaFromEvalizer<Func<String[], Int32, Int32>>(Expression.Lambda<Func<String[], Int32, Int32>>(Expression.Add(Expression.Add(Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.Call(Expression.ArrayIndex(paramX, Expression.Constant(0, typeof(Int32))), typeof(System.Object).GetMethod("ToString", new Type[] { })))
                , Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.ArrayIndex(paramX, Expression.Constant(1, typeof(Int32)))))
                , paramY), new ParameterExpression[] { paramX, paramY })));
            lambdaList.Add(GetLambdaFromEvalizer<Func<String>>(Expression.Lambda<Func<String>>(Expression.Call(Expression.New(typeof(System.DateTime).GetConstructor(new Type[] { typeof(System.Int32)
                , typeof(System.Int32), typeof(System.Int32) })
                , Expression.Constant(2009, typeof(Int32)), Expression.Constant(1, typeof(Int32)), Expression.Constant(1, typeof(Int32))), typeof(System.DateTime).GetMethod("ToString", new Type[] { typeof(System.String) })
                , Expression.Constant("d", typeof(String))), new ParameterExpression[] { })));
            lambdaList.Add(GetLambdaFromEvalizer<Func<Boolean>>(() => true));

            int count = 0;
            foreach (var lambda in lambdaList)
            {
                count++;
                if (lambda.ToString().Contains("Error"))
                {
                    Console.WriteLine();
                    Console.WriteLine(string.Format("Incorrect expression: {0}. Number: {1}.", lambda.ToString(), count));
                    Console.ReadKey();
                }
            }
            sw.Stop();
            Console.WriteLine(string.Format("Expression eval through evalizer creation finished in {0} ms.", sw.ElapsedMilliseconds));
        }


        #endregion
        #region Dynamic Library

        /// <summary>
        /// Times System.Linq.Dynamic parsing of the same strings. ParseLambda takes the parameter
        /// array, the expected result type and the text. There are ten entries, none matching the
        /// DateTime expression, and the results are not scanned for Error.
        /// </summary>
        static void MeasureDynamicLibrary(int i)
        {
            List<LambdaExpression> lambdaList = new List<LambdaExpression>();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x"), Expression.Parameter(typeof(int), "y") }, typeof(int), "(Convert.ToInt32(\"2\") + (y * x)) / ((2 + 4) / 2 - 6 % x * Convert.ToInt32(\"31\"))"));
            // An empty parameter array yields a parameterless lambda whose body is the round
            // number as an int literal.
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { }, typeof(int), i.ToString()));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x") }, typeof(string), "x.ToString()"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x"), Expression.Parameter(typeof(int), "y") }, typeof(int), "x * y + 3 + 4"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x"), Expression.Parameter(typeof(int), "y") }, typeof(int), "(Convert.ToInt32(\"2\") + (y * x)) / ((2 + 4) / 2 - 6 % x * Convert.ToInt32(\"31\"))"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x") }, typeof(string), "x.ToString().ToString()"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x"), Expression.Parameter(typeof(int), "y") }, typeof(int), "x * y"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(int), "x"),Expression.Parameter(typeof(int), "y") }, typeof(int), "x / y / 2 % 1 + y * x / 2 + 4 / 2 - 6 % x * 3"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { Expression.Parameter(typeof(string[]), "x"), Expression.Parameter(typeof(int), "y") }, typeof(int), "((Convert.ToInt32(x[0].ToString()) + Convert.ToInt32(x[1])) + y)"));
            lambdaList.Add(System.Linq.Dynamic.DynamicExpression.ParseLambda(new ParameterExpression[] { }, typeof(Boolean), "(5 > 2) || (5 < 2)"));

            sw.Stop();
            Console.WriteLine(string.Format("Dynamic Library creation finished in {0} ms.", sw.ElapsedMilliseconds));
        }
        #endregion

        #region Helpful functions
        /// <summary>
        /// Builds an ExpressionEval over the text, registers each parameter in the order given,
        /// which every caller keeps equal to the delegate's argument order, and returns the tree
        /// from Eval&lt;TDelegate&gt;. The null check covers a caller passing null explicitly for
        /// the params array; a call with no parameters gives an empty array and the loop does
        /// nothing.
        /// </summary>
        private static LambdaExpression GetLambdaFromEval<TDelegate>(String code, params ParameterExpression[] parameters)
        {
            var eval = new ExpressionEval(code);
            if (parameters != null)
                foreach (var param in parameters)
                {
                    eval.AddParam(param);
                }
            return eval.Eval<TDelegate>();
        }

        private static LambdaExpression GetLambdaFromEvalizer<TDelegate>(Expression<TDelegate> lambda)
        {
            // Each AddLookupNamespace call returns the Evalizer, so the three namespaces are
            // registered in one chained expression on a new instance per call.
            Evalizer evalizer = new Evalizer().AddLookupNamespace("System.Linq").
                AddLookupNamespace("System.Core").AddLookupNamespace("ExpressionEvalTest");
            // Evalize renders the tree as source text, which is then parsed again from scratch.
            string code = evalizer.Evalize(lambda);
            var eval = new ExpressionEval(code);
            // The input lambda's own ParameterExpression objects are registered in declaration
            // order, so the reparsed tree gets the same names and types as the source tree.
            foreach (var param in lambda.Parameters)
            {
                eval.AddParam(param);
            }
            return eval.Eval<TDelegate>();
        }
        #endregion

        #region Deserialization

        /// <summary>
        /// Times only deserialization: PrepareDeserializedLambdas serializes all trees to XML
        /// before the stopwatch starts, then the timed loop turns each string back into a
        /// LambdaExpression and discards the result.
        /// </summary>
        static void MeasureDeserialization(int i)
        {
            List<KeyValuePair<Type, string>> deserialized = PrepareDeserializedLambdas(i);

            Stopwatch sw = new Stopwatch();
            // This serialization runs before sw.Start, so its cost falls outside the measured
            // interval.
            SerializeLambda<Func<int, int, int>>((x, y) => (Convert.ToInt32("2") + y * x) / (3 - 6 % x * Convert.ToInt32("31")));
            sw.Start();

            foreach (KeyValuePair<Type, string> lambda in deserialized)
            {
                // Each call constructs a new XmlSerializer for the stored type, so serializer
                // setup is counted together with XML parsing.
                DeserializeLambda(lambda);
            }


            sw.Stop();
            Console.WriteLine(string.Format("Deserialization finished in {0} ms.", sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Serializes ten trees: the baseline set without its duplicated capture entry, and with
        /// the first tree being the constant () =&gt; 3. Each entry pairs the runtime type of the
        /// EditableExpression wrapper with its XML text, and DeserializeLambda needs both.
        /// </summary>
        static List<KeyValuePair<Type, string>> PrepareDeserializedLambdas(int i)
        {
            List<KeyValuePair<Type, string>> serialized = new List<KeyValuePair<Type, string>>();

            serialized.Add(SerializeLambda<Func<Int32>>(() => 3));
            serialized.Add(SerializeLambda<Func<int, string>>(x => x.ToString()));
            ParameterExpression paramX = Expression.Parameter(typeof(Int32), "x");
            ParameterExpression paramY = Expression.Parameter(typeof(Int32), "y");
            serialized.Add(SerializeLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Add(Expression.Add(Expression.Multiply(paramX, paramY), Expression.Constant(3, typeof(Int32))), Expression.Constant(4, typeof(Int32)))
                , new ParameterExpression[] { paramX, paramY })));
            serialized.Add(SerializeLambda<Func<int, int, int>>((x, y) => (Convert.ToInt32("2") + y * x) / (3 - 6 % x * Convert.ToInt32("31"))));
            serialized.Add(SerializeLambda<Func<int, string>>(x => x.ToString().ToString()));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            serialized.Add(SerializeLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Multiply(paramX, paramY),
                    new ParameterExpression[] { paramX, paramY })));
            paramX = Expression.Parameter(typeof(Int32), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            serialized.Add(SerializeLambda<Func<Int32, Int32, Int32>>(Expression.Lambda<Func<Int32, Int32, Int32>>(Expression.Subtract(Expression.Add(Expression.Add(Expression.Modulo(Expression.Divide(Expression.Divide(paramX, paramY), Expression.Constant(2, typeof(Int32))), Expression.Constant(1, typeof(Int32))), Expression.Divide(Expression.Multiply(paramY, paramX), Expression.Constant(2, typeof(Int32)))), Expression.Constant(2, typeof(Int32))), Expression.Multiply(Expression.Modulo(Expression.Constant(6, typeof(Int32)), paramX), Expression.Constant(3, typeof(Int32))))
                , new ParameterExpression[] { paramX, paramY })));
            paramX = Expression.Parameter(typeof(String[]), "x");
            paramY = Expression.Parameter(typeof(Int32), "y");
            serialized.Add(SerializeLambda<Func<String[], Int32, Int32>>(Expression.Lambda<Func<String[], Int32, Int32>>(Expression.Add(Expression.Add(Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.Call(Expression.ArrayIndex(paramX, Expression.Constant(0, typeof(Int32))), typeof(System.Object).GetMethod("ToString", new Type[] { })))
                , Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new Type[] { typeof(System.String) }), Expression.ArrayIndex(paramX, Expression.Constant(1, typeof(Int32)))))
                , paramY), new ParameterExpression[] { paramX, paramY })));
            serialized.Add(SerializeLambda<Func<String>>(Expression.Lambda<Func<String>>(Expression.Call(Expression.New(typeof(System.DateTime).GetConstructor(new Type[] { typeof(System.Int32)
                , typeof(System.Int32), typeof(System.Int32) })
                , Expression.Constant(2009, typeof(Int32)), Expression.Constant(1, typeof(Int32)), Expression.Constant(1, typeof(Int32))), typeof(System.DateTime).GetMethod("ToString", new Type[] { typeof(System.String) })
                , Expression.Constant("d", typeof(String))), new ParameterExpression[] { })));
            serialized.Add(SerializeLambda<Func<Boolean>>(() => true));

            return serialized;
        }

        /// <summary>
        /// Wraps the tree with CreateEditableExpression, then serializes the wrapper straight into
        /// the memory stream using an XmlSerializer made for its runtime type. The bytes are
        /// decoded as UTF-8 into a string, and the runtime type is returned with it because an
        /// XmlSerializer constructed for that exact type is needed to read the XML back.
        /// </summary>
        private static KeyValuePair<Type, string> SerializeLambda<TDelegate>(Expression<TDelegate> lambda)
        {
            var exp = EditableExpression.CreateEditableExpression(lambda);
            MemoryStream stream = new MemoryStream();
            XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8, true);
            XmlSerializer serializer = new XmlSerializer(exp.GetType());
            serializer.Serialize(stream, exp);
            writer.Flush();
            stream.Flush();
            return new KeyValuePair<Type, string>(exp.GetType(), Encoding.UTF8.GetString(stream.ToArray()));
        }

        /// <summary>
        /// Reverses SerializeLambda: the stored type selects the XmlSerializer, the string is
        /// encoded back to UTF-8 bytes for a MemoryStream, and the tree is rebuilt with
        /// ToExpression. The as-cast yields null if ToExpression returns an expression that is not
        /// a lambda, while an object that is not an EditableExpression raises an exception.
        /// </summary>
        private static LambdaExpression DeserializeLambda(KeyValuePair<Type, string> lambdaInString)
        {
            XmlSerializer serializer = new XmlSerializer(lambdaInString.Key);

            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(lambdaInString.Value));

            object obj = serializer.Deserialize(stream);
            if (obj is EditableExpression)
                return (obj as EditableExpression).ToExpression() as LambdaExpression;
            else throw new Exception("Bad deserialization!");
        }
        #endregion

        /// <summary>
        /// Nested helper whose single method applies a predicate to the fixed input 1.
        /// </summary>
        public class TestClass
        {
            /// <summary>
            /// Invokes the delegate with 1 and returns its answer, so Test(n =&gt; n &gt; 0)
            /// returns true and Test(n =&gt; n &gt; 1) returns false.
            /// </summary>
            public bool Test(Func<int, bool> test)
            {
                return test(1);
            }
        }
        
    }

}
