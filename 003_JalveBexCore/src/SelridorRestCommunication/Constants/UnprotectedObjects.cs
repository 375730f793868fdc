namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    /// <summary>
    /// Delete is a path segment under the base, not an HTTP verb.
    /// </summary>
    public static class UnprotectedObjects
    {
        public static readonly string BaseEndpoint = "unprotected-objects";
        public static readonly string Delete = "delete";
    }
}
