namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class Sites
    {
        #region Endpoint Url

        /// <summary>
        /// Not readonly, so it can be reassigned at run time like Groups.BaseEndpoint.
        /// </summary>
        public static string BaseEndpoint = "sites";

        #endregion Endpoint Url
    }
}
