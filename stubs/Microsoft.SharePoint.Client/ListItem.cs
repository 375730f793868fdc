// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// An item of a list or library. Default load: Id, FieldValues. Field values set through the indexer are saved
    /// by <see cref="Update"/>.
    /// </summary>
    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> _setValues = new(StringComparer.Ordinal);
        private File _file;
        private AttachmentCollection _attachmentFiles;
        private ContentType _contentType;
        private ListItemVersionCollection _versions;

        internal ListItem(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public int Id => GetProperty<int>(nameof(Id));

        /// <summary>The item's title as lists show it (the file name for a library item).</summary>
        public string DisplayName => GetProperty<string>(nameof(DisplayName));

        /// <summary>
        /// The loaded field values by internal field name (strings, numbers, booleans, nulls), with the values set since;
        /// throws when the item was neither loaded nor given values.
        /// </summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                var element = _setValues.Count > 0 && !IsLoaded(nameof(FieldValues))
                    ? default
                    : GetProperty<JsonElement>(nameof(FieldValues));
                var values = new Dictionary<string, object>(StringComparer.Ordinal);
                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in element.EnumerateObject())
                    {
                        values[property.Name] = PropertyValues.ToClrValue(JsonNode.Parse(property.Value.GetRawText()));
                    }
                }

                foreach (var (name, value) in _setValues)
                {
                    values[name] = value;
                }

                return values;
            }
        }

        /// <summary>A field value by internal name; setting one queues it for <see cref="Update"/>.</summary>
        public object this[string fieldName]
        {
            get => FieldValues.TryGetValue(fieldName, out var value) ? value : null;
            set
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
                _setValues[fieldName] = value;
                Invoke("SetFieldValue", fieldName, value);
            }
        }

        /// <summary>The file of a library item; load it with <c>Load(item, i =&gt; i.File.UniqueId)</c>.</summary>
        public File File => _file ??= new File(Context, Path.Property(nameof(File)));

        /// <summary>The files attached to the item.</summary>
        public AttachmentCollection AttachmentFiles =>
            _attachmentFiles ??= new AttachmentCollection(Context, Path.Property(nameof(AttachmentFiles)));

        /// <summary>The item's content type.</summary>
        public ContentType ContentType => _contentType ??= new ContentType(Context, Path.Property(nameof(ContentType)));

        /// <summary>The item's versions.</summary>
        public ListItemVersionCollection Versions =>
            _versions ??= new ListItemVersionCollection(Context, Path.Property(nameof(Versions)));

        /// <summary>Saves the field values set on the item; runs with the next ExecuteQueryAsync.</summary>
        public void Update() => Invoke(nameof(Update));

        internal override ClientObject GetChildObject(string propertyName) => propertyName switch
        {
            nameof(File) => File,
            nameof(AttachmentFiles) => AttachmentFiles,
            nameof(ContentType) => ContentType,
            nameof(Versions) => Versions,
            _ => null
        };
    }

    /// <summary>A content type. Default load: Id, Name.</summary>
    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public ContentTypeId Id => GetProperty<ContentTypeId>(nameof(Id));

        public string Name => GetProperty<string>(nameof(Name));
    }

    /// <summary>The id of a content type, e.g. 0x0101009D1CB255DA76424F860D91F20E6C4118.</summary>
    public class ContentTypeId
    {
        public string StringValue { get; set; }

        public override string ToString() => StringValue;
    }

    /// <summary>A version of a list item. Default load: VersionLabel, IsCurrentVersion.</summary>
    public class ListItemVersion : ClientObject
    {
        internal ListItemVersion(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>The version number, e.g. 1.0.</summary>
        public string VersionLabel => GetProperty<string>(nameof(VersionLabel));

        public bool IsCurrentVersion => GetProperty<bool>(nameof(IsCurrentVersion));
    }

    /// <summary>The versions of a list item.</summary>
    public class ListItemVersionCollection : ClientObjectCollection<ListItemVersion>
    {
        internal ListItemVersionCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new ListItemVersion(c, p))
        {
        }
    }

    /// <summary>Items of a list (List.GetItems).</summary>
    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new ListItem(c, p))
        {
        }
    }

    /// <summary>
    /// A file in a library. Default load: UniqueId, Name, ServerRelativeUrl, Exists, Level, CheckOutType,
    /// TimeLastModified.
    /// </summary>
    public class File : ClientObject
    {
        private ListItem _listItemAllFields;

        internal File(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>When the file last changed (UTC).</summary>
        public DateTime TimeLastModified => GetProperty<DateTime>(nameof(TimeLastModified));

        /// <summary>The list item of the file, with all its fields.</summary>
        public ListItem ListItemAllFields =>
            _listItemAllFields ??= new ListItem(Context, Path.Property(nameof(ListItemAllFields)));

        public Guid UniqueId => GetProperty<Guid>(nameof(UniqueId));

        public string Name => GetProperty<string>(nameof(Name));

        public string ServerRelativeUrl => GetProperty<string>(nameof(ServerRelativeUrl));

        /// <summary>False when no file is at the path the object was reached by.</summary>
        public bool Exists => GetProperty<bool>(nameof(Exists));

        /// <summary>Whether the file is published, a draft or checked out.</summary>
        public FileLevel Level => GetProperty<FileLevel>(nameof(Level));

        /// <summary>How the file is checked out; None when it is not.</summary>
        public CheckOutType CheckOutType => GetProperty<CheckOutType>(nameof(CheckOutType));

        /// <summary>The file's content, read with the next ExecuteQueryAsync.</summary>
        public ClientResult<Stream> OpenBinaryStream() => ClientResult<Stream>.Queue(Context, Path.Method(nameof(OpenBinaryStream)));

        /// <summary>Publishes a major version of the file.</summary>
        public void Publish(string comment) => Invoke(nameof(Publish), comment ?? string.Empty);

        /// <summary>Checks the file in.</summary>
        public void CheckIn(string comment, CheckinType checkInType) => Invoke(nameof(CheckIn), comment ?? string.Empty, checkInType);

        /// <summary>Deletes the file.</summary>
        public void DeleteObject() => Invoke(nameof(DeleteObject));

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(ListItemAllFields) ? ListItemAllFields : null;
    }

    /// <summary>Files of a folder.</summary>
    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new File(c, p))
        {
        }

        /// <summary>Uploads a file into the folder; runs with the next ExecuteQueryAsync.</summary>
        public File Add(FileCreationInformation parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            var file = new File(Context, Path.Create(nameof(Add), parameters));
            Context.AddQuery(file.Path, select: null, target: file);
            return file;
        }

        /// <summary>The file with this name (or folder-relative URL).</summary>
        public File GetByUrl(string url)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(url);
            return new File(Context, Path.Method(nameof(GetByUrl), url));
        }
    }

    /// <summary>A file to upload with <see cref="FileCollection.Add"/>.</summary>
    public class FileCreationInformation
    {
        /// <summary>The file name, or a URL relative to the folder.</summary>
        public string Url { get; set; }

        public byte[] Content { get; set; }

        /// <summary>Whether a file of the same name is replaced.</summary>
        public bool Overwrite { get; set; }
    }

    /// <summary>A folder. Default load: Name, ServerRelativeUrl, WelcomePage. Set properties are saved by Update.</summary>
    public class Folder : ClientObject
    {
        private FileCollection _files;

        internal Folder(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Name => GetProperty<string>(nameof(Name));

        public string ServerRelativeUrl => GetProperty<string>(nameof(ServerRelativeUrl));

        /// <summary>The page the folder opens with, relative to the folder (e.g. SitePages/Home.aspx for a web's root).</summary>
        public string WelcomePage
        {
            get => GetProperty<string>(nameof(WelcomePage));
            set => SetProperty(nameof(WelcomePage), value);
        }

        public FileCollection Files => _files ??= new FileCollection(Context, Path.Property(nameof(Files)));

        /// <summary>Saves the properties set on the folder; runs with the next ExecuteQueryAsync.</summary>
        public void Update() => Invoke(nameof(Update));

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(Files) ? Files : null;
    }

    /// <summary>The publishing level of a file.</summary>
    public enum FileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    /// <summary>How a file is checked out.</summary>
    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    /// <summary>What a check-in makes of the file.</summary>
    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    /// <summary>The quick launch and the top navigation bar of a web. Default load: UseShared.</summary>
    public class Navigation : ClientObject
    {
        private NavigationNodeCollection _quickLaunch;
        private NavigationNodeCollection _topNavigationBar;

        internal Navigation(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>Whether the web shows the top navigation bar of its parent.</summary>
        public bool UseShared
        {
            get => GetProperty<bool>(nameof(UseShared));
            set => SetProperty(nameof(UseShared), value);
        }

        public NavigationNodeCollection QuickLaunch =>
            _quickLaunch ??= new NavigationNodeCollection(Context, Path.Property(nameof(QuickLaunch)));

        public NavigationNodeCollection TopNavigationBar =>
            _topNavigationBar ??= new NavigationNodeCollection(Context, Path.Property(nameof(TopNavigationBar)));

        /// <summary>The node with this id, at any level; a missing node loads as a null server object.</summary>
        public NavigationNode GetNodeById(int id) => new(Context, Path.Method(nameof(GetNodeById), id));

        internal override ClientObject GetChildObject(string propertyName) => propertyName switch
        {
            nameof(QuickLaunch) => QuickLaunch,
            nameof(TopNavigationBar) => TopNavigationBar,
            _ => null
        };
    }

    /// <summary>
    /// A node of the quick launch or top navigation bar. Default load: Id, Title, Url, IsExternal, IsVisible. Set
    /// properties are saved by Update.
    /// </summary>
    public class NavigationNode : ClientObject
    {
        private NavigationNodeCollection _children;

        internal NavigationNode(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public int Id => GetProperty<int>(nameof(Id));

        public string Title => GetProperty<string>(nameof(Title));

        public string Url => GetProperty<string>(nameof(Url));

        /// <summary>Whether the URL points outside the site collection.</summary>
        public bool IsExternal => GetProperty<bool>(nameof(IsExternal));

        public bool IsVisible
        {
            get => GetProperty<bool>(nameof(IsVisible));
            set => SetProperty(nameof(IsVisible), value);
        }

        /// <summary>The nodes under this one.</summary>
        public NavigationNodeCollection Children =>
            _children ??= new NavigationNodeCollection(Context, Path.Property(nameof(Children)));

        /// <summary>Saves the properties set on the node; runs with the next ExecuteQueryAsync.</summary>
        public void Update() => Invoke(nameof(Update));

        /// <summary>Deletes the node and the nodes under it.</summary>
        public void DeleteObject() => Invoke(nameof(DeleteObject));

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(Children) ? Children : null;
    }

    /// <summary>Navigation nodes (Navigation.QuickLaunch, TopNavigationBar, a node's Children).</summary>
    public class NavigationNodeCollection : ClientObjectCollection<NavigationNode>
    {
        internal NavigationNodeCollection(ClientRuntimeContext context, ObjectPath path)
            : base(context, path, (c, p) => new NavigationNode(c, p))
        {
        }

        /// <summary>Adds a node; runs with the next ExecuteQueryAsync.</summary>
        public NavigationNode Add(NavigationNodeCreationInformation parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            var node = new NavigationNode(Context, Path.Create(nameof(Add), parameters));
            Context.AddQuery(node.Path, select: null, target: node);
            return node;
        }
    }

    /// <summary>A node to add with <see cref="NavigationNodeCollection.Add"/>.</summary>
    public class NavigationNodeCreationInformation
    {
        public string Title { get; set; }

        public string Url { get; set; }

        /// <summary>Whether the URL points outside the site collection.</summary>
        public bool IsExternal { get; set; }

        /// <summary>Whether the node goes after the existing ones (else before them).</summary>
        public bool AsLastNode { get; set; }
    }

    /// <summary>A server-relative or absolute path that may hold characters a URL string cannot (Attachment DTO).</summary>
    public class ResourcePath
    {
        private ResourcePath(string decodedUrl)
        {
            DecodedUrl = decodedUrl;
        }

        public string DecodedUrl { get; }

        public static ResourcePath FromDecodedUrl(string decodedUrl) =>
            new(decodedUrl ?? throw new ArgumentNullException(nameof(decodedUrl)));

        public override string ToString() => DecodedUrl;
    }

    /// <summary>An error the server reported for a query (the wire's {"error":{...}}).</summary>
    public class ServerException : Exception
    {
        public ServerException(string message, int serverErrorCode, string serverErrorTypeName)
            : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
        }

        /// <summary>The server's error code, e.g. -2147024894 (file or list not found).</summary>
        public int ServerErrorCode { get; }

        /// <summary>The server-side exception type, e.g. Microsoft.SharePoint.SPException.</summary>
        public string ServerErrorTypeName { get; }
    }

    /// <summary>What a change did to an object (used by the agent's backup DTOs to say what to store).</summary>
    public enum ChangeType
    {
        NoChange = 0,
        Add = 1,
        Update = 2,
        DeleteObject = 3
    }

    /// <summary>The base template of a list (ListDefinition.Template).</summary>
    public enum BaseType
    {
        None = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5
    }

    /// <summary>The kind of a role definition (SharePointSiteInformationDetails.RoleKindType).</summary>
    public enum RoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }
}
