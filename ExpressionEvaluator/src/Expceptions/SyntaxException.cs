/*
 * Reports a syntax error together with the parser state that preceded it, appending that state to
 * the message after a newline.
 */
using System;

namespace ExpressionEvaluator.Expceptions
{
    public class SyntaxException : BaseException
    {
        public SyntaxException(string message, ParserState previousState, CodeBlock codeBlock)
            : base(message + "\nPrevious state: " + previousState, codeBlock)
        {
            PreviousState = previousState;
        }

        public SyntaxException(string message, ParserState previousState, CodeBlock codeBlock, Exception innerException)
            : base(message + "\nPrevious state: " + previousState, codeBlock, innerException)
        {
            PreviousState = previousState;
        }

        /// <summary>
        /// Also kept as a property, so callers can read the state without parsing the message.
        /// </summary>
        public ParserState PreviousState { get; private set; }
    }
}
