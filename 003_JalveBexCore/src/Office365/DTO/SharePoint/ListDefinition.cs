using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

/// <summary>
/// Plain copy of a SharePoint list's settings and rows with settable members, so it can be filled
/// field by field and serialized.
/// </summary>
public class ListDefinition
{
    /// <summary>
    ///     Gets the ID (GUID) for the SharePoint list.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    ///     Gets the title of the SharePoint list.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    ///     Gets the description of the SharePoint list.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///     Gets a value that returns true if the SharePoint list has a list of content types enabled.
    /// </summary>
    public bool? ContentTypesEnabled { get; set; }

    /// <summary>
    ///     Gets a value that returns true if the SharePoint list is marked as hidden.
    /// </summary>
    public bool? Hidden { get; set; }

    /// <summary>
    ///     Gets the underlying base list template type used to create the SharePoint list.
    /// </summary>
    public BaseType Template { get; set; }

    /// <summary>
    ///     Gets the underlying list template type used to create the SharePoint list.
    /// </summary>
    public int TemplateType { get; set; }

    /// <summary>
    ///     Gets the identifier of the feature that created the SharePoint list.
    /// </summary>
    public string TemplateFeatureId { get; set; }

    /// <summary>
    ///     Gets a value that returns true if the SharePoint list should appear in the site navigation.
    /// </summary>
    public bool ShowInSiteNavigation { get; set; }

    /// <summary>
    ///     Gets the DateTimeOffset based on UTC time of when this list was last modified.
    /// </summary>
    public DateTimeOffset? LastModifiedDateTime { get; set; }

    /// <summary>
    ///     Gets the rows of the SharePoint list.
    /// </summary>
    public List<ListItemsRow> ItemsRow { get; set; } = new();
}

/// <summary>
/// One list row; Id, ItemUniqueId and SiteUrl are required, so an object initializer must set all
/// three.
/// </summary>
public class ListItemsRow
{
    /// <summary>
    ///     Gets the ID (integer) for the SharePoint list item.
    /// </summary>
    public required int Id { get; set; }

    /// <summary>
    ///     Gets the ID (GUID) for the SharePoint list item.
    /// </summary>
    public required string ItemUniqueId { get; set; }

    /// <summary>
    ///     Gets the site url for the SharePoint list item.
    /// </summary>
    public required string SiteUrl { get; set; }

    /// <summary>
    ///     Gets the DateTimeOffset based on UTC time of when this list item was last modified.
    /// </summary>
    public DateTimeOffset? LastModifiedDateTime { get; set; }

    /// <summary>
    ///     Gets all of the columns in the SharePoint list based on the @see Fields.
    /// </summary>
    public Dictionary<string, object> Columns { get; set; } = new();
}
