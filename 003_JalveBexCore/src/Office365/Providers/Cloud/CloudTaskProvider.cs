/*
 * Forwards updates for one task, identified by GUID, to the cloud agent API. Task state goes
 * through a CloudMapper and is sent with PUT. Optional properties arrive as JSON strings, are
 * parsed into tokens and sent as one list with PATCH or PUT.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Cloud;

public class CloudTaskProvider : ICloudTaskProvider
{
    public delegate CloudTaskProvider Factory(
        string taskGuid, 
        string taskFeature);

    private readonly CloudClient _cloudClient;
    private readonly CloudMapper _cloudMapper;

    public CloudTaskProvider(
        CloudClient cloudClient,
        CloudMapper.Factory cloudMapperFactory,
        ILogger logger)
    {
        _cloudClient = cloudClient;
        // The mapper is built once per provider from the injected factory, bound to the given
        // logger, and reused for every state mapping.
        _cloudMapper = cloudMapperFactory(logger);
    }

    public async Task SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken token = default)
    {
        await _cloudClient.Api.Agent.Tasks[taskGuid].State.PutAsync(_cloudMapper.Map(state), cancellationToken: token);
    }

    public async Task SendOptionalPropertiesAsync(
        string taskGuid, Dictionary<string, string> optionalProperties,
        bool patch = true,
        CancellationToken token = default)
    {
        // Each value is parsed as JSON and the list is materialized before any request, so a value
        // that fails to parse throws before anything is sent.
        var properties = optionalProperties.Select(x =>
        {
            var token = JsonConvert.DeserializeObject<Token>(x.Value);
            
            return new { Key = x.Key, Token = token };
        }).Select(x => new OptionalPropertyDTO
        {
            PropertyKey = x.Key,
            Token = x.Token
        }).ToList();


        // When patch is true the list goes out as PATCH; otherwise the same list is sent with PUT.
        if (patch)
        {
            await _cloudClient.Api.Agent.Tasks[taskGuid].Settings.OptionalProperties.PatchAsync(
                properties,
                cancellationToken: token);
        }
        else
        {
            await _cloudClient.Api.Agent.Tasks[taskGuid].Settings.OptionalProperties.PutAsync(
                properties,
                cancellationToken: token);
        }
    }
}
