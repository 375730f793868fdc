// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// A list or library. Default load: Id, Title, Description, BaseType, BaseTemplate, TemplateFeatureId,
    /// ContentTypesEnabled, Hidden, OnQuickLaunch, ItemCount, LastItemModifiedDate. Set properties are saved by
    /// <see cref="Update"/>.
    /// </summary>
    public class List : ClientObject
    {
        private Folder _rootFolder;

        internal List(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Title => GetProperty<string>(nameof(Title));

        public string Description
        {
            get => GetProperty<string>(nameof(Description));
            set => SetProperty(nameof(Description), value);
        }

        /// <summary>The base type (generic list, document library...).</summary>
        public BaseType BaseType => GetProperty<BaseType>(nameof(BaseType));

        /// <summary>The list template type the list was made from (100 generic list, 101 document library...).</summary>
        public int BaseTemplate => GetProperty<int>(nameof(BaseTemplate));

        /// <summary>The feature that provides the list's template.</summary>
        public Guid TemplateFeatureId => GetProperty<Guid>(nameof(TemplateFeatureId));

        public bool ContentTypesEnabled
        {
            get => GetProperty<bool>(nameof(ContentTypesEnabled));
            set => SetProperty(nameof(ContentTypesEnabled), value);
        }

        public bool Hidden
        {
            get => GetProperty<bool>(nameof(Hidden));
            set => SetProperty(nameof(Hidden), value);
        }

        /// <summary>Whether the list shows in the quick launch.</summary>
        public bool OnQuickLaunch
        {
            get => GetProperty<bool>(nameof(OnQuickLaunch));
            set => SetProperty(nameof(OnQuickLaunch), value);
        }

        /// <summary>The number of items (and folders) in the list.</summary>
        public int ItemCount => GetProperty<int>(nameof(ItemCount));

        /// <summary>When an item of the list last changed (UTC).</summary>
        public DateTime LastItemModifiedDate => GetProperty<DateTime>(nameof(LastItemModifiedDate));

        public Folder RootFolder => _rootFolder ??= new Folder(Context, Path.Property(nameof(RootFolder)));

        /// <summary>The item with this id; a missing item fails the execution with a ServerException.</summary>
        public ListItem GetItemById(int id) => new(Context, Path.Method(nameof(GetItemById), id));

        /// <summary>The items that a CAML query selects.</summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            ArgumentNullException.ThrowIfNull(query);
            return new ListItemCollection(Context, Path.Method(nameof(GetItems), query));
        }

        /// <summary>Adds an item; set its field values and call its Update, all run with the next ExecuteQueryAsync.</summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            var item = new ListItem(Context, Path.Create(nameof(AddItem), parameters));
            Context.AddQuery(item.Path, select: null, target: item);
            return item;
        }

        /// <summary>Saves the properties set on the list; runs with the next ExecuteQueryAsync.</summary>
        public void Update() => Invoke(nameof(Update));

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(RootFolder) ? RootFolder : null;
    }

    /// <summary>The lists and libraries of a web.</summary>
    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new List(c, p))
        {
        }

        /// <summary>The list with this id; a missing list fails the execution with a ServerException.</summary>
        public List GetById(Guid id) => new(Context, Path.Method(nameof(GetById), id));

        /// <summary>Adds a list; runs with the next ExecuteQueryAsync.</summary>
        public List Add(ListCreationInformation parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            var list = new List(Context, Path.Create(nameof(Add), parameters));
            Context.AddQuery(list.Path, select: null, target: list);
            return list;
        }

        /// <summary>The web's Site Pages library, made when the web has none.</summary>
        public List EnsureSitePagesLibrary()
        {
            var list = new List(Context, Path.Create(nameof(EnsureSitePagesLibrary)));
            Context.AddQuery(list.Path, select: null, target: list);
            return list;
        }
    }

    /// <summary>A list to add with <see cref="ListCollection.Add"/>.</summary>
    public class ListCreationInformation
    {
        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>The list template type (100 generic list, 101 document library...).</summary>
        public int TemplateType { get; set; }

        /// <summary>The feature that provides the template.</summary>
        public Guid TemplateFeatureId { get; set; }

        /// <summary>A custom template (Site.GetCustomListTemplates) the list is made from; null for a built-in type.</summary>
        public ListTemplate ListTemplate { get; set; }
    }

    /// <summary>An item to add with <see cref="List.AddItem"/>; the default adds an item at the list's root.</summary>
    public class ListItemCreationInformation
    {
    }

    /// <summary>A CAML query for <see cref="List.GetItems"/>.</summary>
    public class CamlQuery
    {
        /// <summary>The query's View element.</summary>
        public string ViewXml { get; set; }

        /// <summary>A query for every item of the list, in all folders.</summary>
        public static CamlQuery CreateAllItemsQuery() => new() { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
    }

    /// <summary>A file attached to a list item. Default load: FileName, FileNameAsPath, ServerRelativePath, ServerRelativeUrl.</summary>
    public class Attachment : ClientObject
    {
        internal Attachment(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string FileName => GetProperty<string>(nameof(FileName));

        public ResourcePath FileNameAsPath => ToResourcePath(GetProperty<string>(nameof(FileNameAsPath)));

        public ResourcePath ServerRelativePath => ToResourcePath(GetProperty<string>(nameof(ServerRelativePath)));

        public string ServerRelativeUrl => GetProperty<string>(nameof(ServerRelativeUrl));

        /// <summary>Deletes the attachment.</summary>
        public void DeleteObject() => Invoke(nameof(DeleteObject));

        private static ResourcePath ToResourcePath(string decodedUrl) =>
            decodedUrl == null ? null : ResourcePath.FromDecodedUrl(decodedUrl);
    }

    /// <summary>The attachments of a list item.</summary>
    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        internal AttachmentCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new Attachment(c, p))
        {
        }

        /// <summary>Attaches a file; runs with the next ExecuteQueryAsync.</summary>
        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            ArgumentNullException.ThrowIfNull(attachmentCreationInfo);
            var attachment = new Attachment(Context, Path.Create(nameof(Add), attachmentCreationInfo));
            Context.AddQuery(attachment.Path, select: null, target: attachment);
            return attachment;
        }

        /// <summary>The attachment with this file name.</summary>
        public Attachment GetByFileName(string fileName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
            return new Attachment(Context, Path.Method(nameof(GetByFileName), fileName));
        }
    }

    /// <summary>A file to attach with <see cref="AttachmentCollection.Add"/>.</summary>
    public class AttachmentCreationInformation
    {
        public string FileName { get; set; }

        /// <summary>The content, read when the query is sent.</summary>
        public Stream ContentStream { get; set; }
    }

    /// <summary>The subwebs of a web.</summary>
    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new Web(c, p))
        {
        }

        /// <summary>Creates a subweb; runs with the next ExecuteQueryAsync.</summary>
        public Web Add(WebCreationInformation parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            var web = new Web(Context, Path.Create(nameof(Add), parameters));
            Context.AddQuery(web.Path, select: null, target: web);
            return web;
        }
    }

    /// <summary>A subweb to create with <see cref="WebCollection.Add"/>.</summary>
    public class WebCreationInformation
    {
        /// <summary>The subweb's URL segment under its parent.</summary>
        public string Url { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>The locale id (LCID), e.g. 1033.</summary>
        public int Language { get; set; }

        /// <summary>The web template name, e.g. STS#3.</summary>
        public string WebTemplate { get; set; }

        public bool UseSamePermissionsAsParentSite { get; set; }
    }

    /// <summary>List templates (Site.GetCustomListTemplates).</summary>
    public class ListTemplateCollection : ClientObjectCollection<ListTemplate>
    {
        internal ListTemplateCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new ListTemplate(c, p))
        {
        }
    }

    /// <summary>A list template. Default load: Name, InternalName, FeatureId, ListTemplateTypeKind.</summary>
    public class ListTemplate : ClientObject
    {
        internal ListTemplate(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>The template's display name.</summary>
        public string Name => GetProperty<string>(nameof(Name));

        /// <summary>The template's internal name (for a saved template, its file name in the gallery).</summary>
        public string InternalName => GetProperty<string>(nameof(InternalName));

        public Guid FeatureId => GetProperty<Guid>(nameof(FeatureId));

        /// <summary>The list template type of lists made from the template.</summary>
        public int ListTemplateTypeKind => GetProperty<int>(nameof(ListTemplateTypeKind));
    }

    /// <summary>List template types (Web.GetCatalog).</summary>
    public enum ListTemplateType
    {
        /// <summary>The list template gallery (_catalogs/lt), where saved list templates (.stp) are kept.</summary>
        ListTemplateCatalog = 114
    }
}
