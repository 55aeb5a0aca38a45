namespace ExpressionEvaluator
{
  /// <summary>Code Type Enum</summary>
  public enum CodeTypeEnum
  {
    /// <summary>Represents text</summary>
    Text = 1,

    /// <summary>Represents a field or a nested class</summary>
    Executable = 2,

    /// <summary>Represents a delimiter [.]</summary>
    Delimiter = 3,

    /// <summary>Represents an operation (+, /, etc. etc.)</summary>
    Operation = 4,
  }
}
