/*
 * Wraps the list of Element records found under the "elements" key.
 */
using JalveBex.Core.DTO.ElementListRecord;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    public class ElementsListResponse
    {
        [JsonProperty("elements")]
        public List<Element> Elements { get; set; }
    }
}
