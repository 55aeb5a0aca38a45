using System;
using System.Text.RegularExpressions;

namespace ExpressionEvaluator
{
    internal static class EvalParser
    {
        /// <summary>
        /// Group 1 is a quoted string; inside it, an escaped backslash or an escaped quote is
        /// allowed, and the quotes themselves are left out of the captured value.
        /// </summary>
        private const string cTextRegexPart = "\"((?:(?:\\\\\\\\)|(?:\\\\\")|[^\"])*)\"";
        /// <summary>
        /// Group 2 holds a decimal like "1.5f", an identifier (optionally starting with "&lt;&gt;",
        /// as in compiler names), or a name with a generic arity like "List`1"; whole numbers match
        /// as \w+.
        /// </summary>
        private const string cExecutableRegexPart = @"((?:\d+\.\d+\w?)|(?:\<\>)?\w+(?:\`\d)?)";
        private const string cDelimiterRegexPart = @"([\(\)\[\]\.,\{\}])";
        /// <summary>
        /// Group 4 is a minus sign alone, or any run of other symbols, so "=&gt;" or "&amp;&amp;"
        /// becomes one token and "-" never joins with a following symbol.
        /// </summary>
        private const string cOperatorRegexPart = @"([\-]|[^\w\(\)\[\]\-\.,\s\\""]+)";

        /// <summary>
        /// The alternatives are tried left to right, so strings win over everything else and a
        /// decimal wins over an identifier. The group order must stay in sync with CodeTypeEnum.
        /// </summary>
        private const string cCodeParserRegex = cTextRegexPart + "|" + cExecutableRegexPart + "|" + cDelimiterRegexPart + "|" + cOperatorRegexPart;

        /// <summary>
        /// Parses the supplied code and returns list with tokens that represents the code.
        /// </summary>
        /// <param name="code">The code to parse.</param>
        /// <returns>A list containing the parsed tokens.</returns>
        public static CodeBlockCollection ParseCode(string code)
        {
            // Characters no group matches, like whitespace, are skipped with no error; only a
            // complete lack of matches throws.
            MatchCollection matches = Regex.Matches(code, cCodeParserRegex, RegexOptions.Compiled | RegexOptions.Singleline);

            if (matches == null || matches.Count == 0)
            {
                throw new CodeParserException(code);
            }

            CodeBlockCollection blocks = new CodeBlockCollection(code);

            for (int i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];
                if (match.Success)
                {
                    // The group index is cast to CodeTypeEnum, so group 1 is text, 2 executable, 3
                    // delimiter and 4 operator.
                    int groupIndex = FindNotEmptyGroupIndex(match);

                    CodeBlock block = new CodeBlock(match.Groups[groupIndex].Value, (CodeTypeEnum)groupIndex, match.Index, match.Length);

                    blocks.Add(block);
                }
            }

            return blocks;
        }

        /// <summary>
        /// Find the first group index that is not empty. If no one is found, group 1 is choosen.
        /// </summary>
        /// <param name="match">The match that contains four groups.</param>
        /// <returns>Group index that is not empty.</returns>
        private static int FindNotEmptyGroupIndex(Match match)
        {
            for (int i = 1; i < match.Groups.Count; i++)
            {
                if (match.Groups[i].Value != String.Empty)
                {
                    return i;
                }
            }

            // An empty string literal "" matches with every group empty; falling back to group 1
            // makes it a text token.
            return 1;
        }
    }
}
