using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// No key is required. Missing values leave 0 or null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TaskErrorDTO
{
    /// <summary>
    /// Gets or sets the error date
    /// </summary>
    [JsonProperty(PropertyName = "date")]
    public long Date { get; set; }

    /// <summary>
    /// Gets or sets the error code
    /// </summary>
    [JsonProperty(PropertyName = "errorCode")]
    public long ErrorCode { get; set; }
    
    /// <summary>
    /// Gets or sets the error message
    /// </summary>
    [JsonProperty(PropertyName = "message")]
    public string? Message { get; set; }
}
