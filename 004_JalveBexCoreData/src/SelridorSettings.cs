/*
 * Holds an agent's registration settings for a Selridor server. The password is stored only in
 * encrypted form, in SecurePassword. The unmapped Password property encrypts on write and decrypts
 * on read through StringEncryption. GetCredential turns registered settings into a
 * SelridorCredential.
 */
using JalveBex.Core.Infrastructure.Encryption;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace JalveBex.Core.Data;

public class SelridorSettings : BaseEntity
{
    /// <summary>
    /// Throws only when the guid or server is null; an empty or whitespace value passes here even
    /// though IsValid rejects it.
    /// </summary>
    public SelridorCredential GetCredential()
    {
        if (AgentGuid == null || SelridorServer == null)
            throw new InvalidOperationException("Agent is not registered");

        return new SelridorCredential { Guid = AgentGuid, Password = Password, SelridorServer = SelridorServer };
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
    /// True when registration is still needed: the guid is blank or the password is blank. A null
    /// SecurePassword counts as blank, because Password then reads as empty.
    /// </summary>
    [NotMapped]
    public bool ShouldRegister => string.IsNullOrWhiteSpace(AgentGuid) || string.IsNullOrWhiteSpace(Password);

    [NotMapped]
    public bool IsValid => !string.IsNullOrWhiteSpace(SelridorServer) && !string.IsNullOrWhiteSpace(AgentGuid);

    [NotMapped]
    public string Password
    {
        // A null SecurePassword reads back as an empty string rather than null.
        get => SecurePassword != null ? StringEncryption.DecryptString(SecurePassword) : string.Empty;
        set => SecurePassword = StringEncryption.EncryptString(value);
    }
}
