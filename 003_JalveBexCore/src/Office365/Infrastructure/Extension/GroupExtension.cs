/*
 * Converts a Graph group into the group request model. Whether the group is Teams-enabled is read
 * from its resourceProvisioningOptions entry in additional data.
 */
using System.Text.Json;
using JalveBex.Core.Selridor.DTO.Request;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class GroupExtension
{
    public static Office365GroupRequest ToMicrosoft365Group(this Group group, List<string> members, string serviceConfigGuid)
    {
        return new Office365GroupRequest(
            group.Id,
            group.DisplayName,
            group.Mail,
            serviceConfigGuid,
            members,
            group.IsTeamsGroup());
    }

    /// <summary>
    /// The stored value must be a JsonElement, or the cast throws. Only the first array element is
    /// compared with "Team": ["Team"] gives true, ["X","Team"] gives false, and an empty array
    /// gives false through FirstOrDefault.
    /// </summary>
    public static bool IsTeamsGroup(this Group group) =>
        group.AdditionalData is not null &&
        group.AdditionalData.ContainsKey("resourceProvisioningOptions") &&
        (JsonElement)group.AdditionalData["resourceProvisioningOptions"] is { ValueKind: JsonValueKind.Array } options &&
        options.EnumerateArray().Select(element => element.ValueEquals("Team")).FirstOrDefault();
}
