// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>
    /// Builder of an OData action (POST with a body). The generated builders store the action's
    /// parameters with <see cref="SetParameter{U}"/> and read them back in <see cref="CreateRequest"/>
    /// to fill the request body.
    /// </summary>
    public abstract class BaseActionMethodRequestBuilder<T> : BaseRequestBuilder
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        protected BaseActionMethodRequestBuilder(string requestUrl, IBaseClient client)
            : base(requestUrl, client)
        {
        }

        protected abstract T CreateRequest(string functionUrl, IEnumerable<Option> options);

        public T Request(IEnumerable<Option> options = null)
        {
            return CreateRequest(RequestUrl, options);
        }

        /// <summary>Stores a parameter; a null value is kept only when the parameter is nullable.</summary>
        protected void SetParameter<U>(string name, U value, bool nullable)
        {
            if (value == null && !nullable)
            {
                return;
            }

            parameters[name] = value;
        }

        protected bool HasParameter(string name)
        {
            return parameters.ContainsKey(name);
        }

        protected U GetParameter<U>(string name)
        {
            return parameters.TryGetValue(name, out var value) && value is U typed ? typed : default;
        }
    }
}
