// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// What the tenant holds: apps, users, drives, sites with lists and pages, groups, teams, chats (mailboxes in Mailbox.cs).
// Fields not modelled here but given in the tenant file are kept in Extra and shown as they are by Graph.
using System.Text.Json.Nodes;

namespace M365.Store;

public sealed class AppRegistration
{
    public string ClientId { get; init; }
    public string DisplayName { get; init; }
    public string Secret { get; init; }
    public DateTimeOffset? SecretExpires { get; init; }
    /// <summary>Public certificates (PEM) whose keys may sign a client assertion instead of the secret.</summary>
    public List<string> CertificatesPem { get; init; } = new();
    public List<string> Roles { get; init; } = new();
    /// <summary>The app's service principal in the tenant (the "oid" of its tokens).</summary>
    public string ServicePrincipalId { get; init; }
}

public sealed class UserEntry
{
    public string Id { get; init; }
    public string UserPrincipalName { get; set; }
    public string Mail { get; set; }
    public string DisplayName { get; set; }
    public JsonObject Extra { get; init; } = new();
    public Mailbox Mailbox { get; set; }
    public DriveEntry Drive { get; set; }

    public bool Matches(string idOrName) =>
        string.Equals(Id, idOrName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(UserPrincipalName, idOrName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Mail, idOrName, StringComparison.OrdinalIgnoreCase);
}

public sealed class DriveEntry
{
    public string Id { get; init; }
    public string Name { get; set; }
    /// <summary>"business" (a user's OneDrive) or "documentLibrary" (a site's library).</summary>
    public string DriveType { get; init; }
    public string OwnerUserId { get; init; }
    public string SiteId { get; init; }
    /// <summary>The list behind a site library.</summary>
    public Guid ListId { get; init; }
    public string WebUrl { get; init; }
    public string RootId { get; set; }
    public Dictionary<string, DriveItemEntry> Items { get; } = new(StringComparer.Ordinal);
    /// <summary>Deleted items stay here (Deleted = true) so a delta can report them.</summary>
    public long Seq { get; set; }

    public long NextSeq() => ++Seq;

    public IEnumerable<DriveItemEntry> Children(string parentId) =>
        Items.Values.Where(i => !i.Deleted && i.ParentId == parentId).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
}

public sealed class DriveItemEntry
{
    public string Id { get; init; }
    public string Name { get; set; }
    public string ParentId { get; set; }
    public bool IsFolder { get; init; }
    public byte[] Content { get; set; }
    public string ContentType { get; set; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public string CreatedByUserId { get; init; }
    public string ModifiedByUserId { get; set; }
    public long Version { get; set; } = 1;
    public long ChangeSeq { get; set; }
    public bool Deleted { get; set; }
    /// <summary>The list item behind a file or folder of a site library.</summary>
    public int ListItemId { get; set; }
    public JsonObject Extra { get; init; } = new();
}

public sealed class SiteEntry
{
    /// <summary>"{host},{site collection id},{web id}" as Graph gives it.</summary>
    public string Id => $"{HostName},{SiteCollectionId},{WebId}";
    public string HostName { get; init; }
    public Guid SiteCollectionId { get; init; }
    public Guid WebId { get; init; }
    /// <summary>"" for the root site, else the name after /sites/.</summary>
    public string Name { get; init; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string WebUrl => Name.Length == 0 ? $"https://{HostName}" : $"https://{HostName}/sites/{Name}";
    public string ServerRelativeUrl => Name.Length == 0 ? "/" : $"/sites/{Name}";
    public string Template { get; init; } = "SITEPAGEPUBLISHING#0";
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public string GroupId { get; set; }
    public string LogoUrl { get; set; }
    /// <summary>Relative to the site, e.g. SitePages/Home.aspx; null for its first page.</summary>
    public string WelcomePage { get; set; }
    public bool ShareByEmailEnabled { get; set; } = true;
    public string Classification { get; set; }
    /// <summary>The owner of a site made through the tenant's administration; null for the loaded ones.</summary>
    public string OwnerUserId { get; set; }
    /// <summary>The quick launch and top navigation bar; null until first read (then the home page and the lists).</summary>
    public List<NavigationNodeEntry> QuickLaunch { get; set; }
    public List<NavigationNodeEntry> TopNavigationBar { get; set; }
    public bool UseSharedNavigation { get; set; }
    public int NextNodeId { get; set; } = 1;
    /// <summary>When the site went to the tenant's recycle bin.</summary>
    public DateTimeOffset? Deleted { get; set; }
    public List<ListEntry> Lists { get; } = new();
    public List<DriveEntry> Drives { get; } = new();
    public List<PageEntry> Pages { get; } = new();
    public JsonObject Extra { get; init; } = new();
}

public sealed class ListEntry
{
    public Guid Id { get; init; }
    public string DisplayName { get; set; }
    /// <summary>The name in the list's URL (Lists/Name, or the library's folder name).</summary>
    public string Name { get; init; }
    /// <summary>Graph's list template: genericList, documentLibrary, ...</summary>
    public string Template { get; init; }
    public string Description { get; set; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public JsonArray Columns { get; init; } = new();
    public List<ListItemEntry> Items { get; } = new();
    public int NextItemId { get; set; } = 1;
    public long Seq { get; set; }
    /// <summary>The drive of a document library.</summary>
    public string DriveId { get; set; }
}

public sealed class ListItemEntry
{
    public int Id { get; init; }
    public JsonObject Fields { get; set; } = new();
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public string CreatedByUserId { get; init; }
    public string ModifiedByUserId { get; set; }
    public long Version { get; set; } = 1;
    public long ChangeSeq { get; set; }
    public bool Deleted { get; set; }
    public List<AttachmentEntry> Attachments { get; } = new();
}

/// <summary>A modern page of a site (a file of its Site Pages library).</summary>
public sealed class PageEntry
{
    public Guid Id { get; init; }
    public string Name { get; set; }
    public string Title { get; set; }
    public string Html { get; set; }
    public string Layout { get; set; } = "Article";
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public string CreatedByUserId { get; init; }
    public long Version { get; set; } = 1;
    /// <summary>The page's item id in the Site Pages library; 0 until the library is first read.</summary>
    public int ItemId { get; set; }
    /// <summary>A page written through the library stays a draft until it is published or checked in.</summary>
    public bool Published { get; set; } = true;
    /// <summary>The page's other fields (BannerImageUrl, ...).</summary>
    public JsonObject Fields { get; init; } = new();
}

/// <summary>A link of a site's quick launch or top navigation bar.</summary>
public sealed class NavigationNodeEntry
{
    public int Id { get; init; }
    public string Title { get; set; }
    public string Url { get; set; }
    public bool IsExternal { get; init; }
    public bool IsVisible { get; set; } = true;
    public List<NavigationNodeEntry> Children { get; } = new();
}

public sealed class GroupEntry
{
    public string Id { get; init; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string MailNickname { get; init; }
    public string Mail { get; init; }
    public string Visibility { get; set; } = "Private";
    public List<string> GroupTypes { get; init; } = new() { "Unified" };
    public bool MailEnabled { get; init; } = true;
    public bool SecurityEnabled { get; init; }
    public List<string> MemberIds { get; } = new();
    public List<string> OwnerIds { get; } = new();
    public DateTimeOffset Created { get; init; }
    public string SiteId { get; set; }
    public TeamEntry Team { get; set; }
    public JsonObject Extra { get; init; } = new();
}

public sealed class TeamEntry
{
    public string Id { get; init; }
    public GroupEntry Group { get; init; }
    public string InternalId { get; init; }
    public List<ChannelEntry> Channels { get; } = new();
    public bool IsArchived { get; set; }
    /// <summary>The asynchronous operations that made the team (a restore's team creation).</summary>
    public List<string> Operations { get; } = new();
}

public sealed class ChannelEntry
{
    public string Id { get; init; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    /// <summary>standard, private or shared.</summary>
    public string MembershipType { get; init; } = "standard";
    public DateTimeOffset Created { get; init; }
    public List<string> MemberIds { get; } = new();
    public List<ChatMessageEntry> Messages { get; } = new();
    /// <summary>The channel's tabs, as Graph gives them (with their teamsApp).</summary>
    public List<JsonObject> Tabs { get; } = new();
}

public sealed class ChatEntry
{
    public string Id { get; init; }
    /// <summary>oneOnOne, group or meeting.</summary>
    public string ChatType { get; init; }
    public string Topic { get; set; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset LastUpdated { get; set; }
    public List<string> MemberIds { get; } = new();
    public List<ChatMessageEntry> Messages { get; } = new();
    /// <summary>The tabs added to the chat (as Graph gives them).</summary>
    public List<JsonObject> Tabs { get; } = new();
}

/// <summary>A message of a channel or a chat; replies of a channel message hang below it.</summary>
public sealed class ChatMessageEntry
{
    public string Id { get; init; }
    public string ReplyToId { get; init; }
    public string FromUserId { get; init; }
    /// <summary>html or text.</summary>
    public string ContentType { get; set; } = "html";
    public string Content { get; set; }
    public string Subject { get; set; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; set; }
    public bool Deleted { get; set; }
    public JsonArray Attachments { get; init; } = new();
    public List<ChatMessageEntry> Replies { get; } = new();
    /// <summary>The images its body shows, by id: their content type and bytes.</summary>
    public Dictionary<string, (string ContentType, byte[] Content)> HostedContents { get; } = new();
}
