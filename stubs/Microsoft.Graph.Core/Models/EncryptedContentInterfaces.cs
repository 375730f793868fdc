// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>Encrypted resource data of a change notification (implemented by ChangeNotificationEncryptedContent).</summary>
    public interface IDecryptableContent
    {
        string Data { get; set; }

        string DataKey { get; set; }

        string DataSignature { get; set; }

        string EncryptionCertificateId { get; set; }

        string EncryptionCertificateThumbprint { get; set; }
    }

    /// <summary>A change notification carrying encrypted content (implemented by ChangeNotification).</summary>
    public interface IEncryptedContentBearer<T>
    {
        T EncryptedContent { get; set; }
    }

    /// <summary>A subscription that can carry the public encryption certificate (implemented by Subscription).</summary>
    public interface IEncryptableSubscription
    {
        string EncryptionCertificate { get; set; }
    }

    /// <summary>A collection of notifications with validation tokens (implemented by ChangeNotificationCollection).</summary>
    public interface ITokenValidable<T1, T2>
    {
        IEnumerable<string> ValidationTokens { get; set; }

        IEnumerable<T1> Value { get; set; }
    }
}
