// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
namespace Microsoft.SharePoint.Client
{
    /// <summary>An item of a list or library. The present callers read only <c>File.UniqueId</c> of an item
    /// that another class hands them; nothing in this replacement yet reaches items from a web.</summary>
    public class ListItem : ClientObject
    {
        private File _file;

        internal ListItem(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>The file of a library item; load it with <c>Load(item, i =&gt; i.File.UniqueId)</c>.</summary>
        public File File => _file ??= new File(Context, Path.Property(nameof(File)));

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(File) ? File : null;
    }

    /// <summary>A file in a library.</summary>
    public class File : ClientObject
    {
        internal File(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid UniqueId => GetProperty<Guid>(nameof(UniqueId));
    }

    /// <summary>A node of the quick launch or top navigation bar.</summary>
    public class NavigationNode : ClientObject
    {
        internal NavigationNode(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public int Id => GetProperty<int>(nameof(Id));

        public string Title => GetProperty<string>(nameof(Title));

        public string Url => GetProperty<string>(nameof(Url));
    }

    /// <summary>
    /// Navigation nodes (the present callers only name the type, as the result of
    /// ISharePointProvider.GetNavigationSubmenuAsync).
    /// </summary>
    public class NavigationNodeCollection : ClientObject, IEnumerable<NavigationNode>
    {
        private readonly List<NavigationNode> _nodes = new();

        internal NavigationNodeCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public int Count => _nodes.Count;

        public NavigationNode this[int index] => _nodes[index];

        public IEnumerator<NavigationNode> GetEnumerator() => _nodes.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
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
