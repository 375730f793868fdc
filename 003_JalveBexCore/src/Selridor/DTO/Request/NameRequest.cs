using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Request object for a variety of RESTful calls in Selridor
    ///     <seealso cref="T:JalveBex.Core.Selridor.SelridorWebApiV3Rest.ChangeName" />
    ///     <see cref="T:JalveBex.Core.Selridor.SelridorWebApiV3Rest.NameResource" />
    /// </summary>
    /// <exclude />
    public class NameRequest
    {
        /// <summary>
        /// A null name is still written as a null value.
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }
    }
}
