/*
 * Builds the settings a Graph client needs from a cloud task's service-principal configuration and
 * the overall timeout in the program configuration. Only the four credential and address
 * properties carry JsonProperty; the task id, feature id and timeout are set in code.
 */
using System;
using JalveBex.Core.DTO;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO;

public class MSGraphConfig
{
    [JsonProperty] public required string ClientId { get; init; }
    [JsonProperty] public required string ClientSecret { get; init; }
    [JsonProperty] public required string GraphAddress { get; init; }
    [JsonProperty] public required string TenantId { get; init; }
    public required string TaskId { get; init; }
    public required string FeatureId { get; init; }
    public required TimeSpan Timeout { get; init; }

    public static MSGraphConfig ToMsGraphConfig(ICloudTask cloudTask, Configuration configuration)
    {
        // Throws ArgumentNullException before any property is read, so a task lacking
        // service-principal settings never yields a half-filled config.
        ArgumentNullException.ThrowIfNull(cloudTask.CloudSpConfiguration);

        return new MSGraphConfig
        {
            ClientId = cloudTask.CloudSpConfiguration.ClientId,
            ClientSecret = cloudTask.CloudSpConfiguration.ClientSecret,
            GraphAddress = cloudTask.CloudSpConfiguration.GraphAddress,
            TenantId = cloudTask.CloudSpConfiguration.TenantId,
            TaskId = cloudTask.Guid,
            FeatureId = cloudTask.FeatureId,
            Timeout = configuration.TimeoutOverall
        };
    }
}
