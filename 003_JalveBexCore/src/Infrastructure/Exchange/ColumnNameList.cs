namespace JalveBex.Core.Infrastructure.Exchange
{
    /// <summary>
    /// Column names as they are matched, including the space in "Custom Columns".
    /// </summary>
    internal static class ColumnNameList
    {
        #region Public Constant Fields

        /// <summary>
        /// The attachments
        /// </summary>
        public const string Attachments = "Attachments";

        /// <summary>
        /// The custom columns
        /// </summary>
        public const string CustomColumns = "Custom Columns";

        /// <summary>
        /// The title
        /// </summary>
        public const string Title = "Title";

        #endregion Public Constant Fields
    }
}
