using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO;

[JsonObject(MemberSerialization.OptIn)]
public sealed class SynchronizationToken : IEquatable<SynchronizationToken>
{
    [JsonProperty(PropertyName = "deltaToken")]
    public string DeltaToken { get; set; }

    /// <summary>
    /// True when either token holds non-blank text; a new token with both empty is not set.
    /// </summary>
    [JsonIgnore] public bool IsSet => !string.IsNullOrWhiteSpace(DeltaToken) || !string.IsNullOrWhiteSpace(SkipToken);

    [JsonProperty(PropertyName = "skipToken")]
    public string SkipToken { get; set; }

    /// <summary>
    /// The EWS synchronization state: the delta token under the name the EWS provider uses.
    /// </summary>
    [JsonIgnore]
    public string Token
    {
        get => DeltaToken;
        set => DeltaToken = value;
    }

    /// <summary>
    /// Folders (by id) whose changes carry more data than EWS gives, added to each change of them.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, IDictionary<string, object>> FoldersForPartialySync { get; set; }

    /// <summary>
    /// Keeps only the text before the first '&amp;'. A token that starts with '&amp;' or has none
    /// is returned whole; null stays null.
    /// </summary>
    private static string CleanAdditionalParameters(string token)
    {
        if (token == null)
        {
            return null;
        }

        var indexOf = token.IndexOf('&');

        return indexOf > 0 ? token[..indexOf] : token;
    }

    public SynchronizationToken DeepCopy()
    {
        return new SynchronizationToken
        {
            DeltaToken = DeltaToken,
            SkipToken = SkipToken
        };
    }

    /// <summary>
    /// Compares both tokens by value; GetHashCode is not overridden, so hashed collections still
    /// use reference identity.
    /// </summary>
    public bool Equals(SynchronizationToken other)
    {
        if (other == null)
        {
            return false;
        }

        return DeltaToken == other.DeltaToken && SkipToken == other.SkipToken;
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }

    public SynchronizationToken()
    {
        DeltaToken = string.Empty;
        SkipToken = string.Empty;
    }

    /// <summary>
    /// The position reached in one object's changes (objectId names it): a finished delta link, or,
    /// when not set, the next page still to be read.
    /// </summary>
    public SynchronizationToken(string objectId, string token, bool isSet) : this()
    {
        ObjectId = objectId;
        if (isSet)
        {
            DeltaToken = token;
        }
        else
        {
            NextPageUrl = token;
        }
    }

    [JsonIgnore] public string ObjectId { get; }

    [JsonIgnore] public string NextPageUrl { get; }

    /// <summary>
    /// Accepts either a JSON token object or a raw delta token string.
    /// </summary>
    public SynchronizationToken(string optionalParameterValue)
    {
        if (string.IsNullOrWhiteSpace(optionalParameterValue))
        {
            throw new ArgumentException("optionalParameterValue cannot be null, empty or " +
                                        "consists only of white-space characters");
        }

        try
        {
            var token = JsonConvert.DeserializeObject<SynchronizationToken>(optionalParameterValue)
                        ?? throw new InvalidOperationException("Can't deserialize synchronization token");
            // Extra query parameters after '&' are dropped, e.g. "abc&x=1" becomes "abc".
            DeltaToken = CleanAdditionalParameters(token.DeltaToken);
            SkipToken = CleanAdditionalParameters(token.SkipToken);
        }
        catch
        {
            DeltaToken = optionalParameterValue;
            SkipToken = string.Empty;
        }
    }
}
