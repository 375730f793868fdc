/*
 * Reads storage provider settings from JSON into a concrete DTO chosen by the "type" field. It
 * also declares the two exceptions providers throw for existing or missing files. Because of the
 * JsonConverter attribute on the base class, deserializing as StorageProviderConfigBase goes
 * through ReadJson. ReadJson loads the whole object, maps "type" to one of five DTO classes, and
 * then fills that DTO from the same JSON. Writing is not supported.
 */
using System;
using JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.Filesystem.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.FilesystemSPP.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.Microfocus.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.S3.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

[JsonConverter(typeof(StorageProviderConfigConverter))]
[JsonObject(MemberSerialization.OptIn)]
public abstract class StorageProviderConfigBase
{
    [JsonProperty("type", Required = Required.Always)]
    public abstract StorageProviderType Type { get; }
}

public class StorageProviderConfigConverter : JsonConverter<StorageProviderConfigBase>
{
    public override void WriteJson(JsonWriter writer, StorageProviderConfigBase value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    public override StorageProviderConfigBase ReadJson(JsonReader reader, Type objectType,
        StorageProviderConfigBase existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var jsonObject = JObject.Load(reader);

        var type = jsonObject["type"]?.Value<string>();
        if (type == null)
            throw new InvalidOperationException("Can't get Type");
        
        // Enum.Parse throws for any string that is not an exact StorageProviderType member name.
        var storageProviderType = Enum.Parse<StorageProviderType>(type);

        StorageProviderConfigBase result = storageProviderType switch
        {
            StorageProviderType.AZURE_BLOB => new AzureBlobStorageProviderConfigDTO(),
            StorageProviderType.FILE_SYSTEM => new FilesystemStorageProviderConfigDTO(),
            StorageProviderType.FILE_SYSTEM_SPP => new FilesystemSPPStorageProviderConfigDTO(),
            StorageProviderType.DATAPROTECTOR => new MicrofocusStorageProviderConfigDTO(),
            StorageProviderType.S3 => new S3StorageProviderConfigDTO(),
            _ => throw new NotImplementedException($"Storage provider of type '{storageProviderType}' is not implemented yet")
        };

        // The original reader has already been consumed by JObject.Load, so a new reader over the
        // buffered object feeds Populate.
        serializer.Populate(jsonObject.CreateReader(), result);

        return result;
    }

    /// <summary>
    /// Returning false makes Json.NET serialize with default handling, so the throwing WriteJson is
    /// not reached through the serializer.
    /// </summary>
    public override bool CanWrite => false;
}

/// <summary>
/// Carries the conflicting filename in its message and optionally wraps the underlying exception.
/// </summary>
public class FileAlreadyExistsStorageProviderException : Exception
{
    public FileAlreadyExistsStorageProviderException(string filename, Exception innerException = null)
        : base($"File '{filename}' already exists", innerException)
    {
    }
}

/// <summary>
/// Carries the missing filename in its message and optionally wraps the underlying exception.
/// </summary>
public class FileNotFoundStorageProviderException : Exception
{
    public FileNotFoundStorageProviderException(string filename, Exception innerException = null)
        : base($"File '{filename}' doesn't exists", innerException)
    {
    }
}
