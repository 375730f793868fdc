// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// A SharePoint web (site). Default load: Id, Title, Description, Url, ServerRelativeUrl, WebTemplate, SiteLogoUrl.
    /// Set properties are saved by <see cref="Update"/>.
    /// </summary>
    public class Web : ClientObject
    {
        private PropertyValues _allProperties;
        private ListCollection _lists;
        private WebCollection _webs;
        private Folder _rootFolder;
        private Navigation _navigation;

        internal Web(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Title
        {
            get => GetProperty<string>(nameof(Title));
            set => SetProperty(nameof(Title), value);
        }

        public string Description
        {
            get => GetProperty<string>(nameof(Description));
            set => SetProperty(nameof(Description), value);
        }

        /// <summary>The URL of the site logo.</summary>
        public string SiteLogoUrl
        {
            get => GetProperty<string>(nameof(SiteLogoUrl));
            set => SetProperty(nameof(SiteLogoUrl), value);
        }

        public string Url => GetProperty<string>(nameof(Url));

        /// <summary>The web's path on its host, e.g. /sites/team.</summary>
        public string ServerRelativeUrl => GetProperty<string>(nameof(ServerRelativeUrl));

        /// <summary>The lists and libraries of the web.</summary>
        public ListCollection Lists => _lists ??= new ListCollection(Context, Path.Property(nameof(Lists)));

        /// <summary>The subwebs of the web.</summary>
        public WebCollection Webs => _webs ??= new WebCollection(Context, Path.Property(nameof(Webs)));

        /// <summary>The web's root folder (its welcome page).</summary>
        public Folder RootFolder => _rootFolder ??= new Folder(Context, Path.Property(nameof(RootFolder)));

        /// <summary>The quick launch and the top navigation bar.</summary>
        public Navigation Navigation => _navigation ??= new Navigation(Context, Path.Property(nameof(Navigation)));

        /// <summary>The template name, e.g. STS, GROUP, SITEPAGEPUBLISHING.</summary>
        public string WebTemplate => GetProperty<string>(nameof(WebTemplate));

        /// <summary>The web's language (LCID), e.g. 1033.</summary>
        public uint Language => GetProperty<uint>(nameof(Language));

        /// <summary>The web's property bag; load it with <c>Load(web, w =&gt; w.AllProperties)</c>.</summary>
        public PropertyValues AllProperties => _allProperties ??= new PropertyValues(Context, Path.Property(nameof(AllProperties)));

        /// <summary>
        /// Resolves a logon name (UPN, e-mail or claims name) to a user of this web, adding the user to the web when
        /// needed; runs with the next ExecuteQueryAsync. A name nobody has fails that execution with a ServerException.
        /// </summary>
        public User EnsureUser(string logonName)
        {
            if (string.IsNullOrWhiteSpace(logonName))
            {
                throw new ArgumentNullException(nameof(logonName));
            }

            var user = new User(Context, Path.Method(nameof(EnsureUser), logonName));
            Context.AddQuery(user.Path, select: null, target: null);
            return user;
        }

        /// <summary>A gallery of the web, by its <see cref="ListTemplateType"/> (e.g. the list template gallery).</summary>
        public List GetCatalog(int typeCatalog) => new(Context, Path.Method(nameof(GetCatalog), typeCatalog));

        /// <summary>The file at a server-relative path (e.g. an attachment of a list item).</summary>
        public File GetFileByServerRelativePath(ResourcePath serverRelativePath)
        {
            ArgumentNullException.ThrowIfNull(serverRelativePath);
            return new File(Context, Path.Method(nameof(GetFileByServerRelativePath), serverRelativePath.DecodedUrl));
        }

        /// <summary>The file at a server-relative URL (e.g. /sites/team/SitePages/Home.aspx).</summary>
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(serverRelativeUrl);
            return new File(Context, Path.Method(nameof(GetFileByServerRelativeUrl), serverRelativeUrl));
        }

        /// <summary>The list or library at a URL (absolute or server-relative, e.g. https://contoso.sharepoint.com/SitePages).</summary>
        public List GetList(string strUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(strUrl);
            return new List(Context, Path.Method(nameof(GetList), strUrl));
        }

        /// <summary>Saves the properties set on the web; runs with the next ExecuteQueryAsync.</summary>
        public void Update() => Invoke(nameof(Update));

        internal override ClientObject GetChildObject(string propertyName) => propertyName switch
        {
            nameof(AllProperties) => AllProperties,
            nameof(Lists) => Lists,
            nameof(Webs) => Webs,
            nameof(RootFolder) => RootFolder,
            nameof(Navigation) => Navigation,
            _ => null
        };
    }

    /// <summary>
    /// A site collection. Default load: Id, Url, ShareByEmailEnabled, Classification. Set properties are saved with
    /// the next ExecuteQueryAsync.
    /// </summary>
    public class Site : ClientObject
    {
        private User _owner;
        private Web _rootWeb;

        internal Site(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Url => GetProperty<string>(nameof(Url));

        /// <summary>Whether files may be shared by e-mail with people outside the organization.</summary>
        public bool ShareByEmailEnabled
        {
            get => GetProperty<bool>(nameof(ShareByEmailEnabled));
            set => SetProperty(nameof(ShareByEmailEnabled), value);
        }

        /// <summary>The site's classification label.</summary>
        public string Classification
        {
            get => GetProperty<string>(nameof(Classification));
            set => SetProperty(nameof(Classification), value);
        }

        /// <summary>The owner (primary administrator) of the site collection.</summary>
        public User Owner => _owner ??= new User(Context, Path.Property(nameof(Owner)));

        /// <summary>The top web of the site collection.</summary>
        public Web RootWeb => _rootWeb ??= new Web(Context, Path.Property(nameof(RootWeb)));

        /// <summary>The list templates saved in the site's list template gallery that <paramref name="web"/> can use.</summary>
        public ListTemplateCollection GetCustomListTemplates(Web web)
        {
            ArgumentNullException.ThrowIfNull(web);
            return new ListTemplateCollection(Context, Path.Method(nameof(GetCustomListTemplates), web));
        }

        internal override ClientObject GetChildObject(string propertyName) => propertyName switch
        {
            nameof(Owner) => Owner,
            nameof(RootWeb) => RootWeb,
            _ => null
        };
    }

    /// <summary>A user or group of a web.</summary>
    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public int Id => GetProperty<int>(nameof(Id));

        /// <summary>The display name.</summary>
        public string Title => GetProperty<string>(nameof(Title));

        /// <summary>The claims name, e.g. i:0#.f|membership|alice@contoso.com.</summary>
        public string LoginName => GetProperty<string>(nameof(LoginName));

        public PrincipalType PrincipalType => GetProperty<PrincipalType>(nameof(PrincipalType));
    }

    /// <summary>A user of a web. Default load: Id, Title, LoginName, PrincipalType, Email, UserPrincipalName, IsSiteAdmin.</summary>
    public class User : Principal
    {
        internal User(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Email => GetProperty<string>(nameof(Email));

        public string UserPrincipalName => GetProperty<string>(nameof(UserPrincipalName));

        public bool IsSiteAdmin => GetProperty<bool>(nameof(IsSiteAdmin));
    }

    /// <summary>A property bag (Web.AllProperties).</summary>
    public class PropertyValues : ClientObject
    {
        private Dictionary<string, object> _fieldValues;

        internal PropertyValues(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        /// <summary>
        /// The entries, with strings, numbers (long or double), booleans and nulls as values; throws when the bag
        /// has not been loaded.
        /// </summary>
        public Dictionary<string, object> FieldValues =>
            _fieldValues ?? throw new PropertyOrFieldNotInitializedException(nameof(FieldValues));

        internal override void ApplyResult(JsonObject result)
        {
            base.ApplyResult(new JsonObject { ["isNull"] = result["isNull"]?.DeepClone() });

            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (result["properties"] is JsonObject properties)
            {
                foreach (var (name, value) in properties)
                {
                    values[name] = ToClrValue(value);
                }
            }

            _fieldValues = values;
        }

        internal static object ToClrValue(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return node?.ToJsonString();
            }

            var element = value.GetValue<JsonElement>();
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
                JsonValueKind.Number => element.GetDouble(),
                _ => null
            };
        }
    }
}
