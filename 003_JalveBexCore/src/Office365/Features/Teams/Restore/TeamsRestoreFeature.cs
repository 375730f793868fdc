/*
 * Base class for teams restore features. RestoreContainerAsync deserializes a backed-up object's
 * metadata and passes it to a caller-supplied delegate that recreates the entity through Graph. It
 * then records the new entity's id with UpdateContainerAsync. Any failure along this path is
 * logged and yields null, so callers that loop over many objects carry on.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{
    public abstract class TeamsRestoreFeature : TeamsFeature
    {
        protected TeamsRestoreFeature(IMSGraphProvider graphProvider, IPublicCloudRestService cloudService, FeatureHelper featureHelper) : base(graphProvider, cloudService, featureHelper)
        {
        }

        /// <summary>
        /// T selects the metadata type to deserialize. The delegate receives the task, that
        /// metadata and the source details, and returns the created Graph entity.
        /// </summary>
        protected async Task<ProtectedObjectDetails?> RestoreContainerAsync<T>(ITeamsCloudTask cloudTask, ProtectedObjectDetails source, Func<ITeamsCloudTask, T, ProtectedObjectDetails, Task<Entity>> createEntityFuncAsync, ProtectedObjectType protectedObjectType) where T : ITeamsMetadata
        {
            ProtectedObjectDetails? result = null;

            try
            {
                var createdEntity = await createEntityFuncAsync(cloudTask, DeserializeMetadata<T>(source), source);

                // The updated container details returned here become the method's result; the log
                // below reads its ExternalSourceId.
                result = await UpdateContainerAsync(cloudTask, source, createdEntity.Id!);

                FeatureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action '{Action}', status completed",
                    protectedObjectType, result?.ExternalSourceId, Office365ChangeType.Restore);
            }
            catch (Exception)
            {
                // The exception object is not logged, only the type, id and action, and the method
                // returns null.
                FeatureHelper.Logger.Error("{FileType} '{ExternalSourceId}', action '{Action}', status failed",
                    protectedObjectType, source?.ExternalSourceId, Office365ChangeType.Restore);
            }

            return result;
        }

        /// <summary>
        /// Handles two stored formats: a dictionary that wraps the metadata, detected by the
        /// "TeamsMetadata" substring, or the bare object. {"TeamsMetadata":{...}} yields the inner
        /// object. More than one entry makes SingleOrDefault throw, and an empty dictionary yields
        /// default(T).
        /// </summary>
        private static T DeserializeMetadata<T>(ProtectedObjectDetails source) where T : ITeamsMetadata
        {
            if (source.LastVersion.Metadata?.Value?.Contains("TeamsMetadata") == true)
            {
                return (JsonConvert.DeserializeObject<Dictionary<string, T>>(source.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata")) ?? throw new InvalidOperationException("Can't deserialize metadata")).SingleOrDefault().Value;
            }
            // Missing metadata or a null deserialization result throws InvalidOperationException,
            // which RestoreContainerAsync catches and logs.
            return JsonConvert.DeserializeObject<T>(source.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata")) ?? throw new InvalidOperationException("Can't deserialize metadata");
        }
    }
}
