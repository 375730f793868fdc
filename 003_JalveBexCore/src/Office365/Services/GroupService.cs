/*
 * Streams Office365 groups from the group provider as request objects, keeping only Teams groups
 * or only non-Teams groups depending on the flag. For each group with a display name and no
 * "@removed" marker, it loads all member ids and converts the group together with those ids and
 * the task's service GUID. A failure while building one group is logged and that group is skipped,
 * so the enumeration goes on with the next one.
 */
using System.Runtime.CompilerServices;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Services;

public class GroupService(ILogger logger, IGroupProvider groupProvider)
{
    public delegate GroupService Factory(ILogger logger, IGroupProvider groupProvider);

    private ILogger Logger { get; } = logger;

    public async IAsyncEnumerable<Office365GroupRequest> GetActiveGroupsAsync(ICloudTask cloudTask,
        bool onlyTeamsGroup)
    {
        // The filter is an equality test, so passing false yields only non-Teams groups rather
        // than every group.
        await foreach (var group in groupProvider.GetGroupsAsync(new DTO.SynchronizationToken(),
                               cloudTask.CancellationSource.Token)
                           .Where(g => g.IsTeamsGroup() == onlyTeamsGroup)
                           .WithCancellation(cloudTask.CancellationSource.Token))
        {
            // Stays null for invalid or failed groups; the yield sits outside the try because C#
            // forbids yield return inside a try block that has a catch clause.
            Office365GroupRequest? office365Group = null;
            try
            {
                if (IsActiveAndValidOffice365Group(group))
                {
                    var groupMembers = (await groupProvider
                            .GetGroupMembersAsync(group.Id!, cloudTask.CancellationSource.Token)
                            .ToListAsync(cloudTask.CancellationSource.Token))
                        .Select(g => g.Id!)
                        .ToList();

                    // This is thrown inside the try, so a missing service GUID skips each valid
                    // group with an error log instead of ending the stream.
                    ArgumentNullException.ThrowIfNull(cloudTask.CloudSpConfiguration?.ServiceGuid,
                        "cloudTask.CloudSpConfiguration?.ServiceGuid");
                    office365Group = group.ToMicrosoft365Group(groupMembers, cloudTask.CloudSpConfiguration.ServiceGuid);
                }
                else
                    Logger.Debug("Office365 group {Id} is not valid or site {DisplayName} has been removed", group?.Id,
                        group?.DisplayName ?? "[DisplayName=null]");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error while binding an Office365 group");
            }

            if (office365Group != null)
                yield return office365Group;
        }
    }

    private static bool IsActiveAndValidOffice365Group(Microsoft.Graph.Group group)
    {
        if (group?.DisplayName == null)
            return false;

        return group.AdditionalData == null || !group.AdditionalData.ContainsKey("@removed");
    }
}
