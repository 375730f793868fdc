/*
 * Local agent settings whose initializers apply when keys are missing. This class has no opt-in
 * JsonObject attribute, so Newtonsoft maps every public property. The unattributed
 * ChaosHandlerTest, Logs and Jobs therefore still serialize, under their own property names.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

public class LocalAgentConfigSection
{
    [JsonProperty(PropertyName = "activationCode")]
    public string ActivationCode { get; set; } = "";

    public ChaosHandlerTest ChaosHandlerTest { get; set; }

    [JsonProperty(PropertyName = "name")] public string Name { get; set; } = "TallatixJalveBex";

    [JsonProperty(PropertyName = "userAgent")]
    public string UserAgent { get; set; } = "Tallatix/5.0";

    [JsonProperty(PropertyName = "licensedUsers")]
    public bool LicensedUsers { get; set; } = true;

    [JsonProperty(PropertyName = "archiveBatchSize")]
    public int ArchiveBatchSize { get; set; } = 20;

    /// <summary>
    /// Logs and Jobs have no initializer, so they stay null when their keys are absent.
    /// </summary>
    public LogConfigSection Logs { get; set; }

    public JobConfigSection Jobs { get; set; }
}
