/*
 * Reads and reports objects that the cloud agent lists as unprotected. Reading walks the cloud's
 * paged list and yields each item mapped into a request model. Sending maps request models back
 * and posts them in one call, with both directions going through a mapper built from the injected
 * factory and logger.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Api.Agent.UnprotectedObjects;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Mappers;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Cloud;


public class CloudUnprotectedObjectProvider : ICloudUnprotectedObjectProvider
{
    public delegate CloudUnprotectedObjectProvider Factory(
        string taskGuid, 
        string featureGuid);

    private readonly CloudClient _cloudClient;
    private readonly CloudMapper _cloudMapper;

    public CloudUnprotectedObjectProvider(
        CloudClient cloudClient,
        CloudMapper.Factory cloudMapper,
        ILogger logger)
    {
        _cloudMapper = cloudMapper(logger);
        _cloudClient = cloudClient;
    }

    public async IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(
        IReadOnlyCollection<string>? types = null,
        int size = 100,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Pages start at zero and are fetched until one comes back empty or shorter than size.
        // With size 100 and 250 objects, pages 0 and 1 return 100 each, and page 2 returns 50 and
        // ends the loop.
        for (var page = 0; ; page++)
        {
            var currentPage = await _cloudClient.Api.Agent.UnprotectedObjects.GetAsync(cfg =>
            {
                cfg.QueryParameters.Page = page;
                cfg.QueryParameters.Size = size;

                if (types != null)
                {
                    // Duplicate types are dropped before joining, so the types a, b, a become
                    // "a,b".
                    cfg.QueryParameters.Type = string.Join(",", types.Distinct());
                }
            }, cancellationToken);

            if (currentPage == null) throw new CloudServiceException();

            foreach (var unprotectedItem in currentPage.OrEmptyIfNull())
            {
                yield return _cloudMapper.Map(unprotectedItem);
            }

            // When the total is an exact multiple of size, one extra page comes back empty before
            // the loop stops.
            if (!currentPage.Any() || currentPage.Count != size)
            {
                break;
            }
        }
    }
    
    public async Task<bool> SendUnprotectedObjectsAsync(
        IReadOnlyCollection<UnprotectedObjectRequest> body,
        CancellationToken cancellationToken = default)
    {
        await _cloudClient.Api.Agent.UnprotectedObjects.PostAsync(
            body.Select(x => _cloudMapper.Map(x)).ToList(),
            cancellationToken: cancellationToken);
        
        // True is returned once the post completes; an exception from the post propagates instead.
        return true;
    }
}
