/*
 * Maps SharePoint role definitions and role assignments for JSON. The two collection types read
 * their items from a value key. Each assignment links a principal id to its bound role definitions
 * and to an optional Microsoft Graph group as member.
 */
#region

using Microsoft.Graph;
using Newtonsoft.Json;

#endregion

namespace JalveBex.Core.Office365.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public class RoleDefinition
{
    [JsonProperty] public long Id { get; set; }

    [JsonProperty] public string Description { get; set; }

    [JsonProperty] public bool Hidden { get; set; }

    [JsonProperty] public string Name { get; set; }

    [JsonProperty] public int Order { get; set; }

    [JsonProperty] public int RoleTypeKind { get; set; }

    /// <summary>
    /// Permissions are held as the two long values High and Low, not as a list of names.
    /// </summary>
    [JsonProperty] public BasePermission BasePermissions { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class RoleAssignment
{
    [JsonProperty] public int PrincipalId { get; set; }

    [JsonProperty] public List<RoleDefinition> RoleDefinitionBindings { get; set; }

    /// <summary>
    /// Group here is the Microsoft.Graph type, and it stays null when the JSON has no member.
    /// </summary>
    [JsonProperty] public Group? Member { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class RoleAssignmentCollection
{
    /// <summary>
    /// The items come from the JSON key value, not from a key named after the property.
    /// </summary>
    [JsonProperty("value")] public List<RoleAssignment> Items { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class BasePermission
{
    [JsonProperty] public long High { get; set; }

    [JsonProperty] public long Low { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class RoleDefinitionCollection
{
    [JsonProperty("value")] public List<RoleDefinition> Items { get; set; }
}
