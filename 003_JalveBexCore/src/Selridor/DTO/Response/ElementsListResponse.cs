/*
 * Response wrapper whose "elements" key holds a list of Element; the list stays null when the key
 * is absent.
 */
using System.Collections.Generic;
using JalveBex.Core.SelridorRestCommunication.DTO;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO.Response
{
    public class ElementsListResponse
    {
        [JsonProperty("elements")]
        public List<Element>? Elements { get; set; }
    }
}
