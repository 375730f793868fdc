namespace JalveBex.Core.Infrastructure.Exchange
{
    /// <summary>
    /// Folder class values; a folder whose class matches none of these is not one of the four
    /// kinds.
    /// </summary>
    internal static class FolderType
    {
        #region Public Constant Fields

        /// <summary>
        /// The folder
        /// </summary>
        public const string Folder = "IPF.Note";

        /// <summary>
        /// The calendar folder
        /// </summary>
        public const string CalendarFolder = "IPF.Appointment";

        /// <summary>
        /// The contacts folder
        /// </summary>
        public const string ContactsFolder = "IPF.Contact";

        /// <summary>
        /// The tasks folder
        /// </summary>
        public const string TasksFolder = "IPF.Task";

        #endregion Public Constant Fields
    }
}
