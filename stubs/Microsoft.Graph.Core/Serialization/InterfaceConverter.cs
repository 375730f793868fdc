// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Converter for a collection-page interface (e.g. IUserMessagesCollectionPage): reads and
    /// writes it as the concrete page class <typeparamref name="T"/>, i.e. as a JSON array.
    /// </summary>
    public class InterfaceConverter<T> : JsonConverterFactory
        where T : class
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.IsAssignableFrom(typeof(T));
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (JsonConverter)Activator.CreateInstance(typeof(InterfaceToConcreteConverter<,>).MakeGenericType(typeToConvert, typeof(T)));
        }
    }

    /// <summary>Reads and writes an interface-typed value as its concrete class.</summary>
    internal sealed class InterfaceToConcreteConverter<TInterface, TConcrete> : JsonConverter<TInterface>
        where TConcrete : class, TInterface
    {
        public override TInterface Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<TConcrete>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, TInterface value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }

    /// <summary>Names the <see cref="InterfaceConverter{T}"/> of an interface type; System.Text.Json treats it as a JsonConverterAttribute.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = false)]
    public class InterfaceConverterAttribute : JsonConverterAttribute
    {
        public InterfaceConverterAttribute(Type converterType)
            : base(converterType)
        {
        }
    }
}
