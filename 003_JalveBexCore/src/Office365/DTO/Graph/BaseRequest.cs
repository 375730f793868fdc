/*
 * Common fields of one batch request entry: an id of any key type, a method and a URL. Method
 * carries a System.Text.Json converter attribute for case-sensitive enum strings.
 */
using JalveBex.Core.Infrastructure.JsonConverters;
using JalveBex.Core.Office365.Enums;
using System.Text.Json.Serialization;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public abstract class BaseRequest<TKey>
    {
        public TKey Id { get; set; }

        [JsonConverter(typeof(StringEnumCaseSensitiveConverter<HttpMethodType>))]
        public HttpMethodType Method { get; set; }

        public string Url { get; set; }
    }
}
