/*
 * Holds the relative endpoint path used for group resources.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class Groups
    {
        #region Endpoint Url

        public static string BaseEndpoint = "groups";

        #endregion Endpoint Url
    }
}
