/*
 * Lists the states the parser can be in while reading expression text, one value per token kind
 * plus paired opening and closing values for brackets and indexers.
 */
#pragma warning disable 1591

namespace ExpressionEvaluator
{
  /// <summary>Parser State</summary>
  public enum ParserState
  {
    /// <summary>None to determinate</summary>
    None             = 0x00,

    Text              = 0x01,
    Executable        = 0x02,
    Operator          = 0x03,
    Function          = 0x04,
    Delimiter         = 0x05,
    NewInstance       = 0x06,
    Negator           = 0x07,
    MinusSign         = 0x08,
    FunctionDelimiter = 0x09,

    // ( ) and { }
    BracketStart = 0x0a,
    BracketEnd = 0x0b,

    // [ ]
    IndexerStart = 0x0c,
    IndexerEnd = 0x0d,
  }
}
