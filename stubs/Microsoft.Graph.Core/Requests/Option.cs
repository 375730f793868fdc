// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.

namespace Microsoft.Graph
{
    /// <summary>A name/value pair that is applied to a request as a header or a query parameter.</summary>
    public class Option
    {
        protected Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>A query parameter such as <c>$select</c>, <c>$filter</c> or <c>$skiptoken</c>.</summary>
    public class QueryOption : Option
    {
        public QueryOption(string name, string value)
            : base(name, value)
        {
        }

        /// <summary>
        /// True for options read from an already encoded URL (for example an @odata.nextLink);
        /// they are written back exactly as received.
        /// </summary>
        internal bool IsEncoded { get; init; }
    }

    /// <summary>A request header.</summary>
    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value)
            : base(name, value)
        {
        }
    }
}
