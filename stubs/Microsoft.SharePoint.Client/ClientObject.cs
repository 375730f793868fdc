// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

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

        /// <summary>What the last Load of this object asked for; RefreshLoad asks for it again.</summary>
        internal List<string> LoadedSelect { get; set; } = new();

        /// <summary>Queues the loading of what the last Load of this object asked for, e.g. to poll an operation.</summary>
        public void RefreshLoad()
        {
            Context.AddQuery(Path, LoadedSelect.ToList(), this);
        }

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

        /// <summary>Whether a scalar property has a loaded (or set) value.</summary>
        protected bool IsLoaded(string name)
        {
            lock (_valuesLock)
            {
                return _values.ContainsKey(name);
            }
        }

        /// <summary>
        /// Sets a scalar property: the object holds the new value at once, and a SetProperty step runs on the server
        /// with the next ExecuteQueryAsync (objects that need it save with their Update).
        /// </summary>
        protected void SetProperty<T>(string name, T value)
        {
            lock (_valuesLock)
            {
                _values[name] = JsonSerializer.SerializeToElement(value, ObjectPath.ArgumentOptions);
            }

            Context.AddQuery(Path.Method("SetProperty", name, value), select: null, target: null);
        }

        /// <summary>Queues a method that returns nothing; it runs with the next ExecuteQueryAsync.</summary>
        internal void Invoke(string methodName, params object[] args)
        {
            Context.AddQuery(Path.Method(methodName, args), select: null, target: null);
        }
    }

    /// <summary>
    /// Objects of one kind reached by a path (Web.Lists, a node's Children...). Loading the collection loads the
    /// default scalar properties of each element; the answer holds them under "items", each with the element's path.
    /// </summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly Func<ClientRuntimeContext, ObjectPath, T> _createItem;
        private List<T> _items = new();

        internal ClientObjectCollection(ClientRuntimeContext context, ObjectPath path, Func<ClientRuntimeContext, ObjectPath, T> createItem)
            : base(context, path)
        {
            _createItem = createItem ?? throw new ArgumentNullException(nameof(createItem));
        }

        /// <summary>The number of elements loaded (0 before the collection is loaded).</summary>
        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void ApplyResult(JsonObject result)
        {
            base.ApplyResult(result);
            if (result["items"] is not JsonArray items)
            {
                return;
            }

            var loaded = new List<T>();
            for (var index = 0; index < items.Count; index++)
            {
                var itemResult = items[index] as JsonObject;
                var itemPath = itemResult?["path"] is JsonArray path
                    ? ObjectPath.FromJson(path)
                    : Path.Method("GetByIndex", index);
                var item = _createItem(Context, itemPath);
                if (itemResult != null)
                {
                    item.ApplyResult(itemResult);
                }

                loaded.Add(item);
            }

            _items = loaded;
        }
    }

    /// <summary>A collection that a method returns (e.g. Tenant.ApplySiteDesign).</summary>
    public class ClientObjectList<T> : ClientObjectCollection<T> where T : ClientObject
    {
        internal ClientObjectList(ClientRuntimeContext context, ObjectPath path, Func<ClientRuntimeContext, ObjectPath, T> createItem)
            : base(context, path, createItem)
        {
        }
    }

    /// <summary>
    /// The value a method returns (File.OpenBinaryStream, Tenant.GetSiteScriptFromWeb): set by the ExecuteQueryAsync
    /// that runs the method, from the answer's "value" (binary content as base64).
    /// </summary>
    public sealed class ClientResult<T>
    {
        public T Value { get; private set; }

        /// <summary>Queues the method at <paramref name="path"/> and returns the result its answer fills.</summary>
        internal static ClientResult<T> Queue(ClientRuntimeContext context, ObjectPath path)
        {
            var result = new ClientResult<T>();
            context.AddQuery(path, new List<string>(), new ValueReceiver(context, path, value => result.Value = Convert(value)));
            return result;
        }

        private static T Convert(JsonNode value)
        {
            if (value is null)
            {
                return default;
            }

            if (typeof(T) == typeof(Stream))
            {
                return (T)(object)new MemoryStream(System.Convert.FromBase64String(value.GetValue<string>()), writable: false);
            }

            return value.Deserialize<T>(ObjectPath.ArgumentOptions);
        }

        /// <summary>Takes the answer of a value query.</summary>
        private sealed class ValueReceiver : ClientObject
        {
            private readonly Action<JsonNode> _receive;

            public ValueReceiver(ClientRuntimeContext context, ObjectPath path, Action<JsonNode> receive) : base(context, path)
            {
                _receive = receive;
            }

            internal override void ApplyResult(JsonObject result)
            {
                base.ApplyResult(new JsonObject { ["isNull"] = result["isNull"]?.DeepClone() });
                _receive(result["value"]);
            }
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

        /// <summary>How arguments go on the wire: a client object as {"path":[...]}, a stream as base64.</summary>
        public static readonly JsonSerializerOptions ArgumentOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new ClientObjectArgumentConverter(), new StreamArgumentConverter() }
        };

        private static long _lastCreationId;

        private readonly JsonObject[] _steps;

        private ObjectPath(JsonObject[] steps)
        {
            _steps = steps;
        }

        /// <summary>The id of the last step when that step makes a new object, else null.</summary>
        public long? CreationId => _steps.Length > 0 && _steps[^1]["id"] is JsonValue id ? id.GetValue<long>() : null;

        public static ObjectPath FromJson(JsonArray steps) =>
            new(steps.Select(step => step is JsonObject value ? (JsonObject)value.DeepClone() : throw new InvalidOperationException("A path step is not an object.")).ToArray());

        public ObjectPath Property(string name) => Append(new JsonObject { ["property"] = name });

        public ObjectPath Method(string name, params object[] args) => Append(MethodStep(name, args));

        /// <summary>
        /// A method that makes a new object (or runs an action once): its step carries an id, so that within one
        /// request the server runs it once, and once the answer gives the object's own path, later requests use that.
        /// </summary>
        public ObjectPath Create(string name, params object[] args)
        {
            var step = MethodStep(name, args);
            step["id"] = Interlocked.Increment(ref _lastCreationId);
            return Append(step);
        }

        public JsonArray ToJson() => new(_steps.Select(step => (JsonNode)step.DeepClone()).ToArray());

        /// <summary>The steps, with the part up to a creation step whose object's path is known replaced by that path.</summary>
        public JsonArray ToJson(IReadOnlyDictionary<long, JsonArray> createdPaths)
        {
            for (var index = _steps.Length - 1; index >= 0; index--)
            {
                if (_steps[index]["id"] is JsonValue id && createdPaths.TryGetValue(id.GetValue<long>(), out var created))
                {
                    return new JsonArray(created.Select(step => step?.DeepClone())
                        .Concat(_steps.Skip(index + 1).Select(step => (JsonNode)step.DeepClone())).ToArray());
                }
            }

            return ToJson();
        }

        private static JsonObject MethodStep(string name, object[] args)
        {
            var arguments = new JsonArray();
            foreach (var argument in args)
            {
                arguments.Add(argument is null ? null : JsonSerializer.SerializeToNode(argument, argument.GetType(), ArgumentOptions));
            }

            return new JsonObject { ["method"] = name, ["args"] = arguments };
        }

        private ObjectPath Append(JsonObject step) => new(_steps.Append(step).ToArray());

        /// <summary>Writes a client object as {"path":[...]} (e.g. the web of Site.GetCustomListTemplates).</summary>
        private sealed class ClientObjectArgumentConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type typeToConvert) => typeof(ClientObject).IsAssignableFrom(typeToConvert);

            public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
                (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert));

            private sealed class Converter<T> : JsonConverter<T> where T : ClientObject
            {
                public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                    throw new NotSupportedException("Client objects are not read from JSON.");

                public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
                {
                    new JsonObject { ["path"] = value.Path.ToJson() }.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Writes a stream as base64, from its position to its end (a seekable stream is put back where it was).
        /// </summary>
        private sealed class StreamArgumentConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type typeToConvert) => typeof(Stream).IsAssignableFrom(typeToConvert);

            public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
                (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert));

            private sealed class Converter<T> : JsonConverter<T> where T : Stream
            {
                public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                    throw new NotSupportedException("Streams are not read from JSON.");

                public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
                {
                    var start = value.CanSeek ? value.Position : 0;
                    using var buffer = new MemoryStream();
                    value.CopyTo(buffer);
                    if (value.CanSeek)
                    {
                        value.Position = start;
                    }

                    writer.WriteBase64StringValue(buffer.ToArray());
                }
            }
        }
    }
}
