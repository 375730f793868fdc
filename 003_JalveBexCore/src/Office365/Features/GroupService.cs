using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    public class GroupService
    {
        private readonly GroupProvider.Factory _groupProviderFactory;
        public GroupService(ILogger logger, GroupProvider.Factory groupProviderFactory, Configuration configuration)
        {
            Logger = logger;
            _groupProviderFactory = groupProviderFactory;
            Configuration = configuration;
        }

        private ILogger Logger { get; }

        private Configuration Configuration { get; }

        public async IAsyncEnumerable<SharePointGroupRequest> GetActiveGroupsAsync(IMSGraphProvider graphProvider, TaskDetailsForAgent synchTask)
        {
            var serviceConfig = synchTask.Settings.ServiceConfig;
            // Disposed when enumeration ends or the consumer stops early.
            using var graphGroupProvider = _groupProviderFactory(Logger, graphProvider);

            // The same task token goes to the provider and to WithCancellation, so cancelling the
            // task stops both paging and iteration.
            await foreach (var graphGroup in graphGroupProvider.GetGroupsAsync(new SynchronizationToken(Logger), synchTask.CancellationSource.Token).WithCancellation(synchTask.CancellationSource.Token))
            {
                // Reset on every item so a group that is skipped as inactive, or that fails to
                // convert, never yields the request built for the previous group.
                SharePointGroupRequest sharePointGroup = null;
                try
                {
                    if (IsActiveAndValidOffice365Group(graphGroup))
                    {
                        sharePointGroup = graphGroup.ToSharePointGroup(serviceConfig.Guid);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error while binding an Office365 group to a Tallatix group");
                    // A conversion failure is logged and only that group is skipped; the
                    // enumeration carries on with the next group.
                    continue;
                }

                if (sharePointGroup == null) continue;
                yield return sharePointGroup;
            }

        }

        /// <summary>
        /// Null and removed groups are rejected; any other group counts as active.
        /// </summary>
        private bool IsActiveAndValidOffice365Group(Group group)
        {
            if (group == null) return false;
            if (group.IsRemoved()) return false;
            if (group.IsRemoved()) return false;
            return true;
        }
    }

}
