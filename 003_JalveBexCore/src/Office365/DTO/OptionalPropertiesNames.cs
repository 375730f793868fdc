/*
 * Holds the key names under which Exchange, OneDrive and synchronization state is kept as optional
 * properties. Some names end in '=' and others do not, so callers that join a key to its value
 * must use each constant exactly as it stands.
 */
namespace JalveBex.Core.Office365.DTO;

public static class OptionalPropertiesNames
{
    public static readonly string Exchange_CalendarId = "CalendarId=";
    public static readonly string Exchange_ContactFolderId = "ExchangeContactFolderId=";
    public static readonly string Exchange_ContactsToken = "ExchangeContactsToken";
    public static readonly string Exchange_FolderId = "FolderId=";
    public static readonly string Exchange_MailFolderMessagesDelta = "mailFolderMessagesDelta=";
    public static readonly string Exchange_MailFoldersDelta = "mailFoldersDelta";
    public static readonly string Exchange_NewFolderId = "NewFolderId=";

    /// <summary>
    /// GlobalSynchronizationToken has no trailing '=', unlike LocalSynchronizationToken on the next
    /// line.
    /// </summary>
    public static readonly string GlobalSynchronizationToken = "GST";
    public static readonly string LocalSynchronizationToken = "LST=";

    public static readonly string OneDrive_DeltaToken = "DeltaToken";
    public static readonly string OneDrive_LastPolicyHash = "LastPolicyHash";
    public static readonly string OneDrive_NewDeltaToken = "NewDeltaToken";
    public static readonly string OneDrive_NewLastPolicyHash = "NewLastPolicyHash";
}
