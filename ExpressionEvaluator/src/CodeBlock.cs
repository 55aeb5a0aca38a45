/*
 * Holds the lexer's tokens: each CodeBlock keeps a token's text, kind, start index and length in
 * the source. CodeBlockCollection is a list of them that also keeps the source string and prints
 * one token per line. Text tokens are unescaped when built, and two blocks are equal when text and
 * kind match, whatever their position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExpressionEvaluator.Expceptions;

namespace ExpressionEvaluator
{
    internal class CodeBlockCollection : List<CodeBlock>
    {
        public CodeBlockCollection(string originalCode)
        {
            OriginalCode = originalCode;
        }

        public string OriginalCode { get; private set; } 

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (CodeBlock cb in this)
                sb.AppendLine(cb.ToString());

            return sb.ToString();
        }
    }

    public class CodeBlock
    {
        public CodeTypeEnum CodeType { get; private set; }
        public String Text { get; private set; }
        public Int32 StartIndex { get; private set; }
        public Int32 Lenght {get;private set;}            
        
        internal CodeBlock(string text, CodeTypeEnum codeType, Int32 startIndex, Int32 length)        
        {
            this.Text = text;
            this.CodeType = codeType;
            this.StartIndex = startIndex;
            this.Lenght = length;

            // Runs after the fields are set, so the Text of a Text block may end up shorter than
            // Lenght, which still describes the span in the source.
            CorrectTextBasedOnType();
        }

        private void CorrectTextBasedOnType()
        {
            if (this.CodeType == CodeTypeEnum.Text)
            {
                // Each \\ becomes \ and each \" becomes ", in one left-to-right pass. Group 1 is
                // set only for the backslash pair, so any other match is the quote.
                Text = System.Text.RegularExpressions.Regex.Replace(Text, @"(\\\\)|(\\\"")", match => 
                {
                    if (!String.IsNullOrEmpty(match.Groups[1].Value))
                        return "\\";
                    else return "\"";
                });
            }
        }

        public override string ToString()
        {
            return String.Format("{0} [{1}]", Text, CodeType);
        }

        /// <summary>
        /// Position is ignored, so equal tokens at different places compare equal. GetHashCode uses
        /// the same two fields to stay consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CodeBlock)
                return this.Text == ((CodeBlock)obj).Text && this.CodeType == ((CodeBlock)obj).CodeType;
            else return base.Equals(obj);                
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode() ^ CodeType.GetHashCode();
        }        
    }
}
