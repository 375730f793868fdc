// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A SharePoint web (site). Default load: Title, Url, WebTemplate.</summary>
    public class Web : ClientObject
    {
        private PropertyValues _allProperties;

        internal Web(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Title => GetProperty<string>(nameof(Title));

        public string Url => GetProperty<string>(nameof(Url));

        /// <summary>The template name, e.g. STS, GROUP, SITEPAGEPUBLISHING.</summary>
        public string WebTemplate => GetProperty<string>(nameof(WebTemplate));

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

        internal override ClientObject GetChildObject(string propertyName) =>
            propertyName == nameof(AllProperties) ? AllProperties : null;
    }

    /// <summary>A site collection. Default load: Id, Url.</summary>
    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Url => GetProperty<string>(nameof(Url));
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

        private static object ToClrValue(JsonNode node)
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
