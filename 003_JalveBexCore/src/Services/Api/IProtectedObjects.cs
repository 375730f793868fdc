/*
 * Contract for protected-object operations on the cloud service, keyed by string GUIDs and, for a
 * few calls, by an external source id. Single results come back as tasks, while child listings are
 * IAsyncEnumerable streams so callers can consume them with await foreach. Every member takes a
 * CancellationToken.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ProtectedObjectRequest = JalveBex.Core.Selridor.DTO.Request.ProtectedObjectRequest;

namespace JalveBex.Core.Services.Api
{
    public interface IProtectedObjects
    {
        Task<ProtectedObjectDetails> CreateProtectedObjectAsync(ProtectedObjectRequest body,
            CancellationToken cancellationToken);

        Task<bool> DeleteProtectedObjectAsync(string guid, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// pointInTime is a nullable 64-bit value, so callers may pass null.
        /// </summary>
        Task<ProtectedObjectDetails> GetProtectedObjectAsync(string guid, System.Int64? pointInTime,
            CancellationToken cancellationToken);

        Task<ProtectedObjectDetails> GetProtectedObjectWithPathAsync(string guid, System.Int64? pointInTime,
            CancellationToken cancellationToken);

        /// <summary>
        /// size is unsigned, so it cannot be negative, and it defaults to 100 when omitted; deleted
        /// and filterObject are nullable.
        /// </summary>
        IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsChildrenAsync(string guid, bool? deleted,
            FilterObjects? filterObject, CancellationToken token, uint size = 100);

        IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetProtectedObjectsChildrenWithVersionAsync(
            string containerGuid, FilterObjects? filterObject, CancellationToken token, uint size = 100);

        Task<ProtectedObjectDetails> UpdateProtectedObjectAsync(string guid, ProtectedObjectsPatchRequest body,
            CancellationToken cancellationToken);

        Task<ProtectedObjectDetails> UpdateExternalSourceIdAsync(string guid, string externalSourceId,
            CancellationToken cancellationToken);

        Task<bool> DeleteContainerAsTaskAsync(string protectedObjectId, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike DeleteProtectedObjectAsync, this returns a plain Task with no success flag.
        /// </summary>
        Task DeleteProtectedObjectByExternalIdAsync(string externalId, CancellationToken cancellationToken);

        Task<List<ProtectedObjectDetails>> GetProtectedObjectsByExternalIdAsync(string externalId,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns a named tuple, so callers read DirsCount and FilesCount directly.
        /// </summary>
        Task<(int DirsCount, int FilesCount)> GetProtectedObjectContainerCountRecursive(string protectedObjectGuid,
            CancellationToken cancellationToken);

        public Task<List<ProtectedObjectDetails>> GetEventOccurrencesAsync(string seriesMasterGuid,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the same List&lt;string&gt; shape as RestoreFinishedAsync but returns a string
        /// rather than a bool.
        /// </summary>
        Task<string> RestoreProtectedObjectAsync(List<string> body, CancellationToken token);

        Task<bool> RestoreFinishedAsync(List<string> body, CancellationToken token);
    }
}
