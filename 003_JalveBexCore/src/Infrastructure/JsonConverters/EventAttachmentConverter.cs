/*
 * Newtonsoft converter for exactly the Graph Attachment type that reads and writes each such value
 * as a FileAttachment, so the FileAttachment members are what get read and written.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.JsonConverters
{
	public class EventAttachmentConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			serializer.Serialize(writer, value, typeof(FileAttachment));
		}

		public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			return serializer.Deserialize(reader, typeof(FileAttachment));
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Attachment);
		}
	}
}
