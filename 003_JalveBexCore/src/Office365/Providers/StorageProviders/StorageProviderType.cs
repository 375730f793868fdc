using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON text.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum StorageProviderType
{
  /// <summary>
  /// The file system spp
  /// </summary>
  FILE_SYSTEM_SPP,

  /// <summary>
  /// The file system
  /// </summary>
  FILE_SYSTEM,

  /// <summary>
  /// Members below have no summary comments.
  /// </summary>
  AZURE_BLOB,

  DATAPROTECTOR,
  S3
}
