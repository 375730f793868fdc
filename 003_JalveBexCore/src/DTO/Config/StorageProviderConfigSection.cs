/*
 * Json.NET data object naming one storage provider configuration by GUID, name and provider type.
 */
using JalveBex.Core.Office365.Providers.StorageProviders;

using Newtonsoft.Json;

using System;

namespace JalveBex.Core.DTO.Config
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are read or written, so a new member needs the
    /// attribute.
    /// </summary>
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    public sealed class StorageProviderConfigSection
    {
        /// <summary>
        /// Configuration GUID
        /// </summary>
        [JsonProperty("guid")]
        public string? Guid { get; set; }

        /// <summary>
        /// Configuration Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Configuration Type
        /// </summary>
        [JsonProperty("type")]
        public StorageProviderType Type { get; set; }
    }
}
