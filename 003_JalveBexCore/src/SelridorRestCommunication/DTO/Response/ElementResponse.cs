/*
 * Wraps one Element, read from the "elements" key despite the plural name.
 */
using JalveBex.Core.DTO.ElementListRecord;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    public class ElementResponse
    {
        [JsonProperty("elements")]
        public Element Elements { get; set; }
    }
}
