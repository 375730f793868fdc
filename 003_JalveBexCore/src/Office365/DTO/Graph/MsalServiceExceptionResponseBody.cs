/*
 * Maps the JSON body of an MSAL service error, which uses snake_case keys such as
 * error_description and trace_id. The class is visible only inside this assembly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    internal class MsalServiceExceptionResponseBody
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so it is not null when the body has no error_codes key.
        /// </summary>
        [JsonProperty("error_codes")]
        public List<string> ErrorCodes { get; set; } = [];
        
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; }
    
        [JsonProperty("trace_id")]
        public string TraceId { get; set; }
        
        [JsonProperty("correlation_id")]
        public string CorrelationId { get; set; }
        
        [JsonProperty("error_uri")]
        public Uri ErrorUri { get; set; }
    }
}
