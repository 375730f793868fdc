// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Converter of Graph model classes. Reading picks the class named by the object's
    /// <c>@odata.type</c> (e.g. <c>#microsoft.graph.fileAttachment</c> → Microsoft.Graph.FileAttachment,
    /// looked up in the model's assembly) when it derives from the requested type, fills its
    /// properties by their JSON names and keeps unknown members in the [JsonExtensionData]
    /// dictionary (AdditionalData). Writing writes the runtime type's properties and AdditionalData.
    /// </summary>
    public class DerivedTypeConverter<T> : JsonConverter<T>
        where T : class
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(T).IsAssignableFrom(typeToConvert);
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            var element = document.RootElement;
            if (element.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException($"Expected a JSON object for {typeToConvert.FullName}, found {element.ValueKind}.");
            }

            var instanceType = ResolveType(element, typeToConvert);
            object instance;
            try
            {
                instance = Activator.CreateInstance(instanceType, nonPublic: true);
            }
            catch (Exception exception) when (exception is MissingMethodException || exception is MemberAccessException)
            {
                throw new JsonException($"Unable to create an instance of {instanceType.FullName}.", exception);
            }

            ObjectConverterHelper.Populate(instance, instanceType, element, options);
            return (T)instance;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            ObjectConverterHelper.WriteObject(writer, value, value.GetType(), options);
        }

        private static Type ResolveType(JsonElement element, Type typeToConvert)
        {
            if (element.TryGetProperty(CoreConstants.Serialization.ODataType, out var odataType) &&
                odataType.ValueKind == JsonValueKind.String)
            {
                var resolved = ODataTypeResolver.Resolve(odataType.GetString(), typeToConvert.Assembly, typeof(T).Assembly);
                if (resolved != null && typeToConvert.IsAssignableFrom(resolved))
                {
                    return resolved;
                }
            }

            return typeToConvert;
        }
    }

    /// <summary>Maps OData type names to classes: <c>microsoft.graph.security.alert</c> → Microsoft.Graph.SecurityNamespace.Alert.</summary>
    internal static class ODataTypeResolver
    {
        private static readonly ConcurrentDictionary<Assembly, Dictionary<string, Type>> Maps = new ConcurrentDictionary<Assembly, Dictionary<string, Type>>();

        public static Type Resolve(string odataType, params Assembly[] assemblies)
        {
            if (string.IsNullOrEmpty(odataType))
            {
                return null;
            }

            var key = odataType.TrimStart('#').ToLowerInvariant();
            foreach (var assembly in assemblies.Distinct())
            {
                if (Maps.GetOrAdd(assembly, Build).TryGetValue(key, out var type))
                {
                    return type;
                }
            }

            return null;
        }

        private static Dictionary<string, Type> Build(Assembly assembly)
        {
            var map = new Dictionary<string, Type>(StringComparer.Ordinal);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types)
            {
                if (!type.IsClass || type.IsGenericTypeDefinition || type.IsNested || type.FullName == null)
                {
                    continue;
                }

                var fullName = type.FullName.ToLowerInvariant();
                map.TryAdd(fullName, type);

                // Namespaces that would clash with a class name carry a "Namespace" suffix in C#
                // (microsoft.graph.security → Microsoft.Graph.SecurityNamespace).
                var withoutSuffix = string.Join(".", type.FullName.Split('.').Select(segment =>
                    segment.EndsWith("Namespace", StringComparison.Ordinal) && segment.Length > "Namespace".Length
                        ? segment.Substring(0, segment.Length - "Namespace".Length)
                        : segment)).ToLowerInvariant();
                map.TryAdd(withoutSuffix, type);
            }

            return map;
        }
    }

    internal static class ObjectConverterHelper
    {
        public static void Populate(object instance, Type type, JsonElement element, JsonSerializerOptions options)
        {
            var metadata = ObjectMetadata.For(type);
            IDictionary<string, object> extensionData = null;
            IDictionary<string, JsonElement> extensionElements = null;

            foreach (var member in element.EnumerateObject())
            {
                var property = metadata.Find(member.Name, options);
                if (property != null && property.CanWrite)
                {
                    if (member.Value.ValueKind == JsonValueKind.Null &&
                        property.Property.PropertyType.IsValueType &&
                        Nullable.GetUnderlyingType(property.Property.PropertyType) == null)
                    {
                        continue;
                    }

                    var value = member.Value.Deserialize(property.Property.PropertyType, property.OptionsFor(options));
                    property.Property.SetValue(instance, value);
                    continue;
                }

                if (metadata.ExtensionData == null)
                {
                    continue;
                }

                if (extensionData == null && extensionElements == null)
                {
                    var current = metadata.ExtensionData.GetValue(instance);
                    if (current is IDictionary<string, object> objects)
                    {
                        extensionData = objects;
                    }
                    else if (current is IDictionary<string, JsonElement> elements)
                    {
                        extensionElements = elements;
                    }
                    else if (metadata.ExtensionData.PropertyType.IsAssignableFrom(typeof(Dictionary<string, object>)))
                    {
                        extensionData = new Dictionary<string, object>();
                        metadata.ExtensionData.SetValue(instance, extensionData);
                    }
                    else if (metadata.ExtensionData.PropertyType.IsAssignableFrom(typeof(Dictionary<string, JsonElement>)))
                    {
                        extensionElements = new Dictionary<string, JsonElement>();
                        metadata.ExtensionData.SetValue(instance, extensionElements);
                    }
                    else
                    {
                        continue;
                    }
                }

                if (extensionData != null)
                {
                    extensionData[member.Name] = member.Value.Clone();
                }
                else
                {
                    extensionElements[member.Name] = member.Value.Clone();
                }
            }
        }

        public static void WriteObject(Utf8JsonWriter writer, object value, Type type, JsonSerializerOptions options)
        {
            var metadata = ObjectMetadata.For(type);
            writer.WriteStartObject();

            foreach (var property in metadata.Properties)
            {
                if (!property.CanRead)
                {
                    continue;
                }

                var propertyValue = property.Property.GetValue(value);
                var condition = property.IgnoreCondition ?? options.DefaultIgnoreCondition;
                if (propertyValue == null && (condition == JsonIgnoreCondition.WhenWritingNull || condition == JsonIgnoreCondition.WhenWritingDefault))
                {
                    continue;
                }

                if (condition == JsonIgnoreCondition.WhenWritingDefault && propertyValue != null &&
                    property.Property.PropertyType.IsValueType &&
                    propertyValue.Equals(Activator.CreateInstance(property.Property.PropertyType)))
                {
                    continue;
                }

                writer.WritePropertyName(property.JsonName(options));
                JsonSerializer.Serialize(writer, propertyValue, property.Property.PropertyType, property.OptionsFor(options));
            }

            if (metadata.ExtensionData?.GetValue(value) is IEnumerable extension)
            {
                foreach (var item in extension)
                {
                    switch (item)
                    {
                        case KeyValuePair<string, object> pair:
                            WriteExtensionValue(writer, pair.Key, pair.Value, options);
                            break;
                        case KeyValuePair<string, JsonElement> element:
                            WriteExtensionValue(writer, element.Key, element.Value, options);
                            break;
                    }
                }
            }

            writer.WriteEndObject();
        }

        private static void WriteExtensionValue(Utf8JsonWriter writer, string name, object value, JsonSerializerOptions options)
        {
            writer.WritePropertyName(name);
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case JsonElement element:
                    element.WriteTo(writer);
                    break;
                default:
                    JsonSerializer.Serialize(writer, value, value.GetType(), options);
                    break;
            }
        }
    }
}
