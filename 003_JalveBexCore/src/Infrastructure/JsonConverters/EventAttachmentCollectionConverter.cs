/*
 * Newtonsoft converter that lets the Graph event-attachments page interface be read from JSON by
 * deserializing into the concrete EventAttachmentsCollectionPage class, since an interface cannot
 * be instantiated.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.JsonConverters
{
	public class EventAttachmentCollectionConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(IEventAttachmentsCollectionPage);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			// A JSON null makes Deserialize return null, which is turned into an
			// InvalidOperationException.
			return serializer.Deserialize(reader, typeof(EventAttachmentsCollectionPage)) ?? throw new InvalidOperationException($"Can't deserialize to type '{nameof(EventAttachmentsCollectionPage)}'");
		}

		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			serializer.Serialize(writer, value, typeof(Attachment));
		}
	}
}
