using System;

namespace ExpressionEvaluator
{
    /// <summary>
    /// Exception that is thrown when tokenizing fails.
    /// </summary>
    public class CodeParserException : Exception
    {
        /// <summary>
        /// The whole source text goes into the message, so long code gives a long message.
        /// </summary>
        public CodeParserException(string code)
            : base(String.Format("Fails to tokenize code:\n{0}", code))
        { 
        }
    }
}
