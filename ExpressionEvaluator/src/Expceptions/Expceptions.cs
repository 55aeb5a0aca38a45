using System;

namespace ExpressionEvaluator.Expceptions
{
    /// <summary>
    /// Base class for all Evaluator exceptions which holds specific code information
    /// </summary>
    public abstract class BaseException : Exception
    {
        /// <summary>
        /// The message always includes the token text, its type and its start position. A null
        /// codeBlock throws while the message is being formatted.
        /// </summary>
        public BaseException(string message, CodeBlock codeBlock, Exception innerException)
            : base(String.Format("{0}\nCode text: {1}\nCode type: {2}\nPosition: {3}",
                    message, codeBlock.Text, codeBlock.CodeType, codeBlock.StartIndex), innerException)
        {
            CodeBlock = codeBlock;
        }

        public BaseException(string message, CodeBlock codeBlock)
            : base(String.Format("{0}\nCode text: {1}\nCode type: {2}\nPosition: {3}",
                    message, codeBlock.Text, codeBlock.CodeType, codeBlock.StartIndex))
        {
            CodeBlock = codeBlock;
        }
        
        /// <summary>
        /// This is the token the error refers to, kept so callers can point at the position without
        /// parsing the message.
        /// </summary>
        public CodeBlock CodeBlock { get; private set; }
    }

    /// <summary>
    /// Throws when it is not possible to find mathcing type, method, function, property or
    /// when error was thrown when function is called (when no inner exception is provided
    /// by function itself).
    /// </summary>
    public class EvalException : BaseException
    {
        public EvalException(string message, CodeBlock codeBlock) : base(message, codeBlock) { }
        public EvalException(string message, CodeBlock codeBlock, Exception innerException) : base(message, codeBlock, innerException) { }
    }
}
