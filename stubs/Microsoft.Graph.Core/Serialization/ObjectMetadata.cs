// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// The JSON shape of a class as its attributes describe it (JsonPropertyName, JsonIgnore,
    /// JsonConverter, JsonExtensionData), used by <see cref="DerivedTypeConverter{T}"/> to read and
    /// write objects property by property without recursing into its own converter.
    /// </summary>
    internal sealed class ObjectMetadata
    {
        private static readonly ConcurrentDictionary<Type, ObjectMetadata> Cache = new ConcurrentDictionary<Type, ObjectMetadata>();

        private readonly ConditionalWeakTable<JsonSerializerOptions, Lookup> lookups = new ConditionalWeakTable<JsonSerializerOptions, Lookup>();

        private ObjectMetadata(Type type)
        {
            var properties = new List<PropertyMetadata>();
            var depth = new Dictionary<Type, int>();
            var level = 0;
            for (var t = type; t != null; t = t.BaseType)
            {
                depth[t] = level++;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .OrderByDescending(p => depth.TryGetValue(p.DeclaringType, out var d) ? d : 0)
                         .ThenBy(p => p.MetadataToken))
            {
                if (property.GetIndexParameters().Length > 0 || !seen.Add(property.Name))
                {
                    continue;
                }

                if (property.GetCustomAttribute<JsonExtensionDataAttribute>() != null)
                {
                    ExtensionData = property;
                    continue;
                }

                var ignore = property.GetCustomAttribute<JsonIgnoreAttribute>();
                if (ignore != null && ignore.Condition == JsonIgnoreCondition.Always)
                {
                    continue;
                }

                properties.Add(new PropertyMetadata(property, ignore?.Condition));
            }

            Properties = properties
                .OrderBy(p => p.Name.StartsWith("@odata.", StringComparison.Ordinal) ? 0 : 1)
                .ToList();
        }

        public IReadOnlyList<PropertyMetadata> Properties { get; }

        public PropertyInfo ExtensionData { get; }

        public static ObjectMetadata For(Type type) => Cache.GetOrAdd(type, t => new ObjectMetadata(t));

        public PropertyMetadata Find(string jsonName, JsonSerializerOptions options)
        {
            var lookup = lookups.GetValue(options, BuildLookup);
            if (lookup.Exact.TryGetValue(jsonName, out var property))
            {
                return property;
            }

            return options.PropertyNameCaseInsensitive && lookup.IgnoreCase.TryGetValue(jsonName, out property) ? property : null;
        }

        private Lookup BuildLookup(JsonSerializerOptions options)
        {
            var lookup = new Lookup();
            foreach (var property in Properties)
            {
                var name = property.JsonName(options);
                lookup.Exact.TryAdd(name, property);
                lookup.IgnoreCase.TryAdd(name, property);
            }

            return lookup;
        }

        private sealed class Lookup
        {
            public Dictionary<string, PropertyMetadata> Exact { get; } = new Dictionary<string, PropertyMetadata>(StringComparer.Ordinal);

            public Dictionary<string, PropertyMetadata> IgnoreCase { get; } = new Dictionary<string, PropertyMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class PropertyMetadata
    {
        private static readonly ConditionalWeakTable<JsonSerializerOptions, ConcurrentDictionary<PropertyInfo, JsonSerializerOptions>> ConverterOptions =
            new ConditionalWeakTable<JsonSerializerOptions, ConcurrentDictionary<PropertyInfo, JsonSerializerOptions>>();

        private readonly string explicitName;
        private readonly JsonConverterAttribute converterAttribute;

        public PropertyMetadata(PropertyInfo property, JsonIgnoreCondition? ignoreCondition)
        {
            Property = property;
            IgnoreCondition = ignoreCondition;
            explicitName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name;
            converterAttribute = property.GetCustomAttribute<JsonConverterAttribute>();
            CanRead = property.GetGetMethod() != null;
            CanWrite = property.GetSetMethod(nonPublic: true) != null;
        }

        public PropertyInfo Property { get; }

        public string Name => explicitName ?? Property.Name;

        public JsonIgnoreCondition? IgnoreCondition { get; }

        public bool CanRead { get; }

        public bool CanWrite { get; }

        public string JsonName(JsonSerializerOptions options)
        {
            return explicitName ?? options.PropertyNamingPolicy?.ConvertName(Property.Name) ?? Property.Name;
        }

        /// <summary>The options to (de)serialize this property's value with: with its own converter first when it has one.</summary>
        public JsonSerializerOptions OptionsFor(JsonSerializerOptions options)
        {
            if (converterAttribute == null)
            {
                return options;
            }

            var perOptions = ConverterOptions.GetValue(options, _ => new ConcurrentDictionary<PropertyInfo, JsonSerializerOptions>());
            return perOptions.GetOrAdd(Property, property =>
            {
                var converter = converterAttribute.ConverterType != null
                    ? (JsonConverter)Activator.CreateInstance(converterAttribute.ConverterType)
                    : converterAttribute.CreateConverter(property.PropertyType);
                if (converter is JsonConverterFactory factory)
                {
                    converter = factory.CreateConverter(property.PropertyType, options);
                }

                var copy = new JsonSerializerOptions(options);
                copy.Converters.Insert(0, converter);
                return copy;
            });
        }
    }
}
