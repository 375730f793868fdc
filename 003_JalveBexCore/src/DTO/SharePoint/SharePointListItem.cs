/*
 * Pairs a SharePoint list row with its downloaded attachments for JSON output. Only members marked
 * JsonProperty are written, and null attachments are omitted.
 */
using JalveBex.Core.Office365.DTO.SharePoint;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public class SharePointListItem
{
    public SharePointListItem(ListItemsRow listItem, List<AttachmentListItemFile> attachmentFiles)
    {
        ListItem = listItem;
        AttachmentFiles = attachmentFiles;
    }

    [JsonProperty]
    public ListItemsRow ListItem { get; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<AttachmentListItemFile> AttachmentFiles { get; }
}

/// <summary>
/// Attachment metadata with its raw bytes. Newtonsoft writes a byte array as a base64 string and
/// omits it when null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class AttachmentListItemFile
{
    public AttachmentListItemFile(Attachment attachment, byte[] contentBytes)
    {
        Attachment = attachment;
        ContentBytes = contentBytes;
    }

    [JsonProperty]
    public Attachment Attachment { get; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte[] ContentBytes { get; }
}
