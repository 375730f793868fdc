// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Collections;
using System.Globalization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Builder of an OData function. Parameters go into the URL: <c>.../search(q='text')</c>;
    /// a function without parameters keeps its plain URL (<c>.../delta</c>).
    /// </summary>
    public abstract class BaseFunctionMethodRequestBuilder<T> : BaseRequestBuilder
    {
        private readonly List<string> parameters = new List<string>();

        protected BaseFunctionMethodRequestBuilder(string requestUrl, IBaseClient client)
            : base(requestUrl, client)
        {
        }

        protected abstract T CreateRequest(string functionUrl, IEnumerable<Option> options);

        public T Request(IEnumerable<Option> options = null)
        {
            return CreateRequest(RequestUrl, options);
        }

        /// <summary>Adds <c>name=value</c>; a null value is written as <c>null</c> when nullable, else left out.</summary>
        protected void SetParameter(string name, object value, bool nullable)
        {
            if (value == null)
            {
                if (nullable)
                {
                    parameters.Add(name + "=null");
                }

                return;
            }

            parameters.Add(name + "=" + FormatValue(value));
        }

        /// <summary>Writes the collected parameters into the request URL.</summary>
        protected void SetFunctionParameters()
        {
            if (parameters.Count > 0)
            {
                RequestUrl = string.Concat(RequestUrl, "(", string.Join(",", parameters), ")");
            }
        }

        internal static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "'" + Uri.EscapeDataString(text.Replace("'", "''")) + "'";
                case bool flag:
                    return flag ? "true" : "false";
                case DateTimeOffset dateTimeOffset:
                    return dateTimeOffset.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK", CultureInfo.InvariantCulture);
                case DateTime dateTime:
                    return dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK", CultureInfo.InvariantCulture);
                case Guid guid:
                    return guid.ToString();
                case Date date:
                    return date.ToString();
                case Enum enumValue:
                    var name = enumValue.ToString();
                    return "'" + char.ToLowerInvariant(name[0]) + name.Substring(1) + "'";
                case IEnumerable items:
                    var formatted = new List<string>();
                    foreach (var item in items)
                    {
                        formatted.Add(FormatValue(item));
                    }

                    return "[" + string.Join(",", formatted) + "]";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
