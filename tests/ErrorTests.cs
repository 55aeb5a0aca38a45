/*
 * Checks which exception type, token and position the evaluator reports for malformed text. Every
 * case goes through Build, which declares an int parameter x and only builds the lambda, so
 * failures come from parsing and binding, not from running.
 */
using System;
using ExpressionEvaluator;
using ExpressionEvaluator.Expceptions;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    public class ErrorTests
    {
        private static void Build(string code)
        {
            new ExpressionEval(code).AddParam<int>("x").EvalLambda();
        }

        [Fact]
        public void ErrorsNameTheTokenAndItsPlace()
        {
            var syntax = Assert.Throws<SyntaxException>(() => Build("1 + * 2"));
            Assert.Equal("*", syntax.CodeBlock.Text);
            Assert.Equal(CodeTypeEnum.Operation, syntax.CodeBlock.CodeType);
            // StartIndex is zero-based: in "1 + * 2" the star is the fifth character, index 4, and
            // the state just before it was the + operator.
            Assert.Equal(4, syntax.CodeBlock.StartIndex);
            Assert.Equal(ParserState.Operator, syntax.PreviousState);

            // Empty text fails earlier, as a CodeParserException rather than a SyntaxException.
            Assert.Throws<CodeParserException>(() => Build(""));

            var unknownType = Assert.Throws<EvalException>(() => Build("new Foo()"));
            Assert.StartsWith("Unable to lookup for type 'Foo'!", unknownType.Message);
        }

        [Fact]
        public void UnknownMethodsAndNumbersAreEvalExceptions()
        {
            var method = Assert.Throws<EvalException>(() => Build("x.Foo(1)"));
            Assert.Equal("Foo", method.CodeBlock.Text);

            // Digits followed by letters are read as one number token, so "2x" fails as a whole
            // number and is not read as 2 times x.
            var number = Assert.Throws<EvalException>(() => Build("2x"));
            Assert.StartsWith("Unable to parse number '2x'.", number.Message);

            // A string plus an int is rejected while binding, and the error points at the + token.
            var widen = Assert.Throws<EvalException>(() => Build("\"a\" + 1"));
            Assert.Equal("+", widen.CodeBlock.Text);
        }

        [Fact]
        public void BracketsOutOfPlaceAreSyntaxErrors()
        {
            Assert.StartsWith("Closing tag not found!", Assert.Throws<SyntaxException>(() => Build("1)")).Message);
            Assert.StartsWith("Empty brackets!", Assert.Throws<SyntaxException>(() => Build("()")).Message);
            // A parameter name followed by brackets is read as a function call with no type or
            // instance in front, which the parser rejects.
            Assert.StartsWith("Function cannot be used without type or parameter!", Assert.Throws<SyntaxException>(() => Build("x(1)")).Message);
            // A ! directly before a bare parameter name is rejected, while !(1 > 2) evaluates in
            // ExpressionEvalTests; the reported state is the negator.
            Assert.Equal(ParserState.Negator, Assert.Throws<SyntaxException>(() => Build("!x")).PreviousState);
        }
    }
}
