namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    /// <summary>
    /// User endpoints with child and root-directory sub-paths.
    /// </summary>
    public static class Users
    {
        #region Endpoint Url

        public static readonly string BaseEndpoint = "users";
        public static readonly string Children = "children";
        public static readonly string RootDirectory = "root-directory";

        #endregion Endpoint Url
    }
}
