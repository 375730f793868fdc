/*
 * Defines the JSON shapes for Teams apps, channels with their files folder, chats with their
 * members, and tabs with their configuration and app. Each top-level class uses opt-in
 * serialization, so only attributed members are written. The nested TeamsChatMember carries no
 * class attribute and writes all its public properties. Key casing varies: bare attributes use the
 * C# name, while named ones use camelCase.
 */
using JalveBex.Core.Infrastructure.Feature;
using Microsoft.Graph;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsAppMetadata : ITeamsMetadata, IMetadata
    {
        [JsonProperty] public string Id { get; set; }
        
        [JsonProperty] public string DisplayName { get; set; }
        
        [JsonProperty] public string ExternalId { get; set; }
        
        [JsonProperty] public string Version { get; set; }
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsChannelMetadata : IContainerMetadata
    {
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public required string DisplayName { get; set; }

        [JsonProperty(PropertyName = "id")]
        public required string Id { get; set; }

        [JsonProperty(PropertyName = "isFavoriteByDefault")]
        public bool IsFavoriteByDefault { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "webUrl")]
        public string WebUrl { get; set; }

        /// <summary>
        /// Kept as an int, so the JSON holds a number rather than a name.
        /// </summary>
        [JsonProperty(PropertyName = "membershipType")]
        public int MembershipType { get; set; } 

        /// <summary>
        /// Kept as a string, so no date parsing happens when reading or writing.
        /// </summary>
        [JsonProperty(PropertyName = "createdDateTime")]
        public string CreatedDateTime { get; set; } 

        /// <summary>
        /// Defaults to null and is written as null unless set.
        /// </summary>
        [JsonProperty(PropertyName = "filesFolder")]
        public TeamsChannelFilesFolder FilesFolder { get; set; } = null;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsChannelFilesFolder
    {
        [JsonProperty(PropertyName = "id")]
        public required string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "webUrl")]
        public string WebUrl { get; set; }

        [JsonProperty(PropertyName = "driveId")]
        public string DriveId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsChatMetadata : IContainerMetadata
    {
        [JsonProperty(PropertyName = "id")]
        public required string Id { get; set; }

        /// <summary>
        /// Graph's ChatType, nullable and without a converter, so it is written as a number or as
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public ChatType? Type { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public required string DisplayName { get; set; }

        /// <summary>
        /// Has no initializer, so Members is null until assigned.
        /// </summary>
        [JsonProperty(PropertyName = "members")]
        public List<TeamsChatMember> Members { get; set; }

        /// <summary>
        /// Has no JsonObject attribute, so the parent's opt-in mode does not reach it. Every public
        /// property is written under its C# name.
        /// </summary>
        public class TeamsChatMember
        {
            /// <summary>
            /// Writes the member type by name, for example AnonymousGuest rather than 1. Renaming
            /// an enum value therefore changes the stored JSON, while reordering the values does
            /// not.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public MemberTypes MemberType { get; init; }
            
            public string Email { get; set; }
            public required string Id { get; init; }
            public string IdUser { get; set; }
            public string AnonymousGuestId { get; set; }
            public string TenantId { get; set; }
            public string SkypeId { get; set; }
            public List<string> Roles { get; init; } = [];
        }

        /// <summary>
        /// Member kinds for TeamsChatMember. The names matter because they are serialized as text.
        /// </summary>
        public enum MemberTypes
        {
            Aad,
            AnonymousGuest,
            Microsoft,
            SkypeForBusiness,
            Skype
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsTabMetadata : IMetadata
    {
        [JsonProperty] public string Id { get; set; }
        [JsonProperty] public string DisplayName { get; set; }
        [JsonProperty] public string WebUrl { get; set; }
        [JsonProperty] public int SortOrderIndex { get; set; }
        /// <summary>
        /// The named keys configuration and teamsApp are camelCase, while the bare attributes above
        /// keep PascalCase C# names such as SortOrderIndex.
        /// </summary>
        [JsonProperty(PropertyName = "configuration")] public TeamsTabConfigurationMetadata Configuration { get; set; } = null;
        [JsonProperty(PropertyName = "teamsApp")] public TeamsAppMetadata TeamsApp { get; set; } = null;
    }
    
    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsTabConfigurationMetadata
    {
        [JsonProperty] public string EntityId { get; set; }
        [JsonProperty] public string ContentUrl { get; set; }
        [JsonProperty] public string WebsiteUrl { get; set; }
        [JsonProperty] public string RemoveUrl { get; set; }
    } 
}
