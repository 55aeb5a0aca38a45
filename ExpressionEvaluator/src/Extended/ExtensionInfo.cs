namespace ExpressionEvaluator.Extended
{
    /// <summary>
    /// Extension info
    /// </summary>
    internal class ExtensionInfo
    {
        /// <summary>
        /// Type name
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// Namespace name (or normal static class name)
        /// </summary>
        public string NamespaceName { get; set; }
    }
}
