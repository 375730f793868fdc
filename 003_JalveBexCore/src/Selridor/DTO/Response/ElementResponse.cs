/*
 * Response wrapper whose "elements" key holds a single Element, not a list.
 */
using JalveBex.Core.SelridorRestCommunication.DTO;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO.Response
{
    public class ElementResponse
    {
        [JsonProperty("elements")]
        public Element? Elements { get; set; }
    }
}
