/*
 * Newtonsoft converter that keeps a JSON object whole when reading, storing its text in
 * Metadata.Value. When writing, it builds a JSON object from the readable, non-null public
 * properties of the value, naming each by the first non-empty string attribute argument or else by
 * the property's own name.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace JalveBex.Core.Infrastructure.JsonConverters
{
	// ReSharper disable once UnusedType.Global
	public class MetadataConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			// JObject.Load needs the reader positioned at an object; the Root of a freshly loaded
			// object is that object, so its full JSON text becomes the value.
			var source = JObject.Load(reader);
			var instance = new Metadata()
			{
				Value = source.Root.ToString()
			};

			return instance;
		}

		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			if (value == null)
			{
				return;
			}

			var jsonObject = new JObject();

			var properties = value.GetType().GetProperties();

			foreach (var prop in properties)
			{
				if (!prop.CanRead)
				{
					continue;
				}

				var propValue = prop.GetValue(value, null);

				if (propValue == null)
				{
					continue;
				}

				var propName = GetPropertyName(prop);

				jsonObject.Add(propName, JToken.FromObject(propValue, serializer));
			}

			jsonObject.WriteTo(writer);
		}

		private string? GetPropertyName(PropertyInfo prop)
		{
			var propName = prop.Name;

			try
			{
				var prefList = prop.CustomAttributes;

				foreach (var property in prefList)
				{
					foreach (var constructorArgument in property.ConstructorArguments)
					{
						// For example, a property marked [JsonProperty("id")] is written as id.
						// Any error while reading attributes is swallowed, and the plain property
						// name is kept.
						if (!string.IsNullOrEmpty(constructorArgument.Value as string))
						{
							propName = (string) constructorArgument.Value;

							return propName;
						}
					}
				}
			}
			catch
			{
				// Ignored
			}

			return propName;
		}
	}
}
