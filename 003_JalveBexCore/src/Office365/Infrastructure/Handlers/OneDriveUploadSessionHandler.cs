using System.Collections.Concurrent;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Handlers;

/// <summary>
/// The upload sessions of one restore that are open, by the object being uploaded: a provider adds a
/// session when it opens it and removes it when the upload is done, so what is left when the restore
/// ends (failed or interrupted uploads) can be deleted at the service.
/// </summary>
public class OneDriveUploadSessionHandler
{
    private readonly ConcurrentDictionary<string, UploadSession> _sessions = new();

    public void Add(string objectId, UploadSession uploadSession)
    {
        _sessions[objectId] = uploadSession;
    }

    public void Remove(string objectId)
    {
        _sessions.TryRemove(objectId, out _);
    }

    /// <summary>
    /// Deletes every session still open through the provider that opened them.
    /// </summary>
    public async Task DeleteAllAsync(IUploadFileSessionProvider provider)
    {
        foreach (var objectId in _sessions.Keys.ToList())
        {
            if (_sessions.TryRemove(objectId, out var uploadSession))
            {
                await provider.DeleteUploadSessionAsync(uploadSession);
            }
        }
    }
}
