using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// All four keys are required. A missing or null one makes deserialization throw instead of leaving
/// a default value.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class Connection
{
    /// <summary>
    /// Gets or sets the host name 
    /// </summary>
    [JsonProperty(PropertyName = "hostName", Required = Required.Always)]
    public string HostName { get; set; } = default!;

    /// <summary>
    /// Gets or sets the password
    /// </summary>
    [JsonProperty(PropertyName = "password", Required = Required.Always)]
    public string Password { get; set; } = default!;

    /// <summary>
    /// Gets or sets the port
    /// </summary>
    [JsonProperty(PropertyName = "port", Required = Required.Always)]
    public int Port { get; set; }

    /// <summary>
    /// Gets or sets the user name
    /// </summary>
    [JsonProperty(PropertyName = "userName", Required = Required.Always)]
    public string UserName { get; set; } = default!;
}
