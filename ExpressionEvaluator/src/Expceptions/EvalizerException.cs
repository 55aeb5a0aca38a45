/*
 * Thrown by Evalizer when an expression cannot be turned back into text.
 */
using System;

namespace ExpressionEvaluator.Expceptions
{
    public class EvalizerException : Exception
    {
        public EvalizerException(string message)
            : base(message)
        { 
        }
    }
}
