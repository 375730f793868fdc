/*
 * Stores agent registration settings with the password held only in encrypted form, and hands
 * callers a plain credential built from them. The Password property decrypts SecurePassword on
 * read and encrypts into it on write. SecurePassword is the only password member that is not
 * marked NotMapped.
 */
using JalveBex.Core.DataModel;
using JalveBex.Core.Infrastructure.Encryption;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace JalveBex.Core.DTO;

public class SelridorCredential
{
    public string? Guid { get; set; }
    public string? SelridorServer { get; set; }
    public string? Password { get; set; }
}

public class SelridorSettings : BaseEntity
{
    /// <summary>
    /// Reads Password, so each call decrypts SecurePassword; AgentGuid becomes the credential's
    /// Guid.
    /// </summary>
    public SelridorCredential GetCredential()
    {
        return new SelridorCredential
        {
            Guid = AgentGuid,
            Password = Password,
            SelridorServer = SelridorServer
        };
    }

    [DataMember]
    public string? AgentGuid { get; set; }

    [StringLength(255)]
    [DataMember]
    public string? AgentName { get; set; }

    [DataMember]
    public string? SelridorServer { get; set; }

    [DataMember]
    public DateTime ModificationDate { get; set; }

    [StringLength(1024)]
    [DataMember]
    public string? SecurePassword { get; set; }

    /// <summary>
    /// Reads Password, so this decrypts; a null SecurePassword gives an empty password, which means
    /// registration is needed.
    /// </summary>
    [NotMapped]
    public bool ShouldRegister => string.IsNullOrWhiteSpace(AgentGuid) || string.IsNullOrWhiteSpace(Password);

    [NotMapped]
    public bool IsValid => !string.IsNullOrWhiteSpace(SelridorServer) && !string.IsNullOrWhiteSpace(AgentGuid);

    [NotMapped]
    public string Password
    {
        // A null SecurePassword returns an empty string without attempting decryption.
        get => SecurePassword == null ? string.Empty : StringEncryption.DecryptString(SecurePassword);
        set => SecurePassword = StringEncryption.EncryptString(value);
    }
}
