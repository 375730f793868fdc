/*
 * Describes a SharePoint list-item attachment by file name, server-relative path and URL. Opt-in
 * serialization writes only the four JsonProperty members, and because they are get-only,
 * Newtonsoft fills them through the constructor when reading JSON.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public class Attachment
{
    public Attachment(string fileName, ResourcePath fileNameAsPath,
        ResourcePath serverRelativePath, string serverRelativeUrl)
    {
        FileName = fileName;
        FileNameAsPath = fileNameAsPath;
        ServerRelativePath = serverRelativePath;
        ServerRelativeUrl = serverRelativeUrl;
    }

    [JsonProperty]
    public string FileName { get; }

    [JsonProperty]
    public ResourcePath FileNameAsPath { get; }

    [JsonProperty]
    public ResourcePath ServerRelativePath { get; }

    [JsonProperty]
    public string ServerRelativeUrl { get; }
}
