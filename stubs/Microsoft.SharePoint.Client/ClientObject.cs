// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// A server object reached from a context by a path (see the wire in ClientContext.cs). Its properties hold
    /// what the last executed query loaded; reading one that was not loaded throws
    /// <see cref="PropertyOrFieldNotInitializedException"/>.
    /// </summary>
    public abstract class ClientObject
    {
        private static readonly JsonSerializerOptions ValueOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly object _valuesLock = new();
        private readonly Dictionary<string, JsonElement> _values = new(StringComparer.Ordinal);

        internal ClientObject(ClientRuntimeContext context, ObjectPath path)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public ClientRuntimeContext Context { get; }

        /// <summary>
        /// Null until a query that loaded this object has been executed; then true when the server had no object
        /// at its path, false when it had one.
        /// </summary>
        public bool? ServerObjectIsNull { get; private set; }

        internal ObjectPath Path { get; }

        /// <summary>The object held by an object-valued property (AllProperties, File), or null for a scalar one.</summary>
        internal virtual ClientObject GetChildObject(string propertyName) => null;

        /// <summary>Takes one result of the answer: {"isNull":..,"properties":{..}}.</summary>
        internal virtual void ApplyResult(JsonObject result)
        {
            ServerObjectIsNull = result["isNull"]?.GetValue<bool>() ?? false;
            if (result["properties"] is not JsonObject properties)
            {
                return;
            }

            foreach (var (name, value) in properties)
            {
                var child = GetChildObject(name);
                if (child != null)
                {
                    if (value is JsonObject childResult)
                    {
                        child.ApplyResult(childResult);
                    }

                    continue;
                }

                var element = value is null
                    ? JsonDocument.Parse("null").RootElement.Clone()
                    : JsonSerializer.SerializeToElement(value);
                lock (_valuesLock)
                {
                    _values[name] = element;
                }
            }
        }

        /// <summary>The loaded value of a scalar property.</summary>
        protected T GetProperty<T>(string name)
        {
            JsonElement element;
            lock (_valuesLock)
            {
                if (!_values.TryGetValue(name, out element))
                {
                    throw new PropertyOrFieldNotInitializedException(name);
                }
            }

            return element.ValueKind == JsonValueKind.Null ? default : element.Deserialize<T>(ValueOptions);
        }
    }

    /// <summary>Thrown when a property is read that was not requested or whose query has not been executed.</summary>
    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException(string name)
            : base($"The property or field '{name}' has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    /// <summary>How an object is reached from the context: property steps and method steps.</summary>
    internal sealed class ObjectPath
    {
        public static readonly ObjectPath Root = new(Array.Empty<JsonObject>());

        private readonly JsonObject[] _steps;

        private ObjectPath(JsonObject[] steps)
        {
            _steps = steps;
        }

        public ObjectPath Property(string name) => Append(new JsonObject { ["property"] = name });

        public ObjectPath Method(string name, params object[] args)
        {
            var arguments = new JsonArray();
            foreach (var argument in args)
            {
                arguments.Add(JsonSerializer.SerializeToNode(argument));
            }

            return Append(new JsonObject { ["method"] = name, ["args"] = arguments });
        }

        public JsonArray ToJson() => new(_steps.Select(step => (JsonNode)step.DeepClone()).ToArray());

        private ObjectPath Append(JsonObject step) => new(_steps.Append(step).ToArray());
    }
}
