// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
// Microsoft.Online.SharePoint.TenantAdministration: the tenant's site collections, its recycle bin, site scripts and
// site designs, reached through a ClientContext of the admin site (https://<tenant>-admin.sharepoint.com); on the wire
// their paths start with the step {"property":"Tenant"}.
using Microsoft.SharePoint.Client;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    /// <summary>The tenant, from a context of its admin site.</summary>
    public class Tenant : ClientObject
    {
        public Tenant(ClientRuntimeContext context) : base(context, ObjectPath.Root.Property(nameof(Tenant)))
        {
        }

        /// <summary>The properties of the site collection at this URL; an unknown URL fails the execution with a ServerException.</summary>
        public SiteProperties GetSitePropertiesByUrl(string url, bool includeDetail)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(url);
            return new SiteProperties(Context, Path.Method(nameof(GetSitePropertiesByUrl), url, includeDetail));
        }

        /// <summary>The deleted site collection at this URL in the recycle bin; none fails the execution with a ServerException.</summary>
        public DeletedSiteProperties GetDeletedSitePropertiesByUrl(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
            return new DeletedSiteProperties(Context, Path.Method(nameof(GetDeletedSitePropertiesByUrl), siteUrl));
        }

        /// <summary>Starts restoring a site collection from the recycle bin.</summary>
        public SpoOperation RestoreDeletedSite(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
            return Queue(new SpoOperation(Context, Path.Create(nameof(RestoreDeletedSite), siteUrl)));
        }

        /// <summary>Starts creating a site collection.</summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            ArgumentNullException.ThrowIfNull(siteCreationProperties);
            return Queue(new SpoOperation(Context, Path.Create(nameof(CreateSite), siteCreationProperties)));
        }

        /// <summary>A site script (JSON) that describes the web at this URL.</summary>
        public ClientResult<TenantSiteScriptSerializationResult> GetSiteScriptFromWeb(string webUrl, TenantSiteScriptSerializationInfo info)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(webUrl);
            ArgumentNullException.ThrowIfNull(info);
            return ClientResult<TenantSiteScriptSerializationResult>.Queue(Context, Path.Method(nameof(GetSiteScriptFromWeb), webUrl, info));
        }

        /// <summary>Adds a site script to the tenant.</summary>
        public TenantSiteScript CreateSiteScript(TenantSiteScriptCreationInfo info)
        {
            ArgumentNullException.ThrowIfNull(info);
            return Queue(new TenantSiteScript(Context, Path.Create(nameof(CreateSiteScript), info)));
        }

        /// <summary>Adds a site design (site scripts for a web template) to the tenant.</summary>
        public TenantSiteDesign CreateSiteDesign(TenantSiteDesignCreationInfo info)
        {
            ArgumentNullException.ThrowIfNull(info);
            return Queue(new TenantSiteDesign(Context, Path.Create(nameof(CreateSiteDesign), info)));
        }

        /// <summary>Runs the actions of a site design on the web at this URL; the result holds one outcome per action.</summary>
        public ClientObjectList<TenantSiteScriptActionResult> ApplySiteDesign(string webUrl, Guid siteDesignId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(webUrl);
            return Queue(new ClientObjectList<TenantSiteScriptActionResult>(Context,
                Path.Create(nameof(ApplySiteDesign), webUrl, siteDesignId), (c, p) => new TenantSiteScriptActionResult(c, p)));
        }

        /// <summary>Removes a site design from the tenant.</summary>
        public void DeleteSiteDesign(Guid id) => Invoke(nameof(DeleteSiteDesign), id);

        /// <summary>Removes a site script from the tenant.</summary>
        public void DeleteSiteScript(Guid id) => Invoke(nameof(DeleteSiteScript), id);

        private T Queue<T>(T made) where T : ClientObject
        {
            Context.AddQuery(made.Path, select: null, target: made);
            return made;
        }
    }

    /// <summary>
    /// A site collection as the tenant sees it. Default load: Url, Title, Status, LockState, Owner. Set properties are
    /// saved by <see cref="Update"/>.
    /// </summary>
    public class SiteProperties : ClientObject
    {
        internal SiteProperties(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Url => GetProperty<string>(nameof(Url));

        public string Title => GetProperty<string>(nameof(Title));

        /// <summary>Active, Creating, Recycled...</summary>
        public string Status => GetProperty<string>(nameof(Status));

        /// <summary>Unlock, ReadOnly or NoAccess.</summary>
        public string LockState => GetProperty<string>(nameof(LockState));

        /// <summary>The login name or e-mail of the site collection's owner.</summary>
        public string Owner
        {
            get => GetProperty<string>(nameof(Owner));
            set => SetProperty(nameof(Owner), value);
        }

        /// <summary>Saves the properties set; the change completes in the background.</summary>
        public SpoOperation Update()
        {
            var operation = new SpoOperation(Context, Path.Create(nameof(Update)));
            Context.AddQuery(operation.Path, select: null, target: operation);
            return operation;
        }
    }

    /// <summary>A site collection in the tenant's recycle bin. Default load: Url, Status, DeletionTime.</summary>
    public class DeletedSiteProperties : ClientObject
    {
        internal DeletedSiteProperties(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Url => GetProperty<string>(nameof(Url));

        /// <summary>Recycled while the site can be restored.</summary>
        public string Status => GetProperty<string>(nameof(Status));

        public DateTime DeletionTime => GetProperty<DateTime>(nameof(DeletionTime));
    }

    /// <summary>A tenant operation that completes in the background; poll it with RefreshLoad. Default load: IsComplete, PollingInterval.</summary>
    public class SpoOperation : ClientObject
    {
        internal SpoOperation(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public bool IsComplete => GetProperty<bool>(nameof(IsComplete));

        /// <summary>How long to wait before polling again, in milliseconds.</summary>
        public int PollingInterval => GetProperty<int>(nameof(PollingInterval));
    }

    /// <summary>A site collection to create with <see cref="Tenant.CreateSite"/>.</summary>
    public class SiteCreationProperties
    {
        public string Url { get; set; }

        public string Title { get; set; }

        /// <summary>The login name or e-mail of the owner.</summary>
        public string Owner { get; set; }

        /// <summary>The web template, e.g. STS#3.</summary>
        public string Template { get; set; }

        /// <summary>The locale id, e.g. 1033.</summary>
        public uint Lcid { get; set; }
    }

    /// <summary>What <see cref="Tenant.GetSiteScriptFromWeb"/> puts into the site script.</summary>
    public class TenantSiteScriptSerializationInfo
    {
        public bool IncludeBranding { get; set; }

        public bool IncludeTheme { get; set; }

        public bool IncludeRegionalSettings { get; set; }

        public bool IncludeSiteExternalSharingCapability { get; set; }

        public bool IncludeLinksToExportedItems { get; set; }

        /// <summary>The server-relative URLs of the lists whose structure goes into the script.</summary>
        public string[] IncludedLists { get; set; }
    }

    /// <summary>A site script made from a web.</summary>
    public class TenantSiteScriptSerializationResult
    {
        /// <summary>The site script.</summary>
        public string JSON { get; set; }

        public string[] Warnings { get; set; }
    }

    /// <summary>A site script to add with <see cref="Tenant.CreateSiteScript"/>.</summary>
    public class TenantSiteScriptCreationInfo
    {
        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>The site script (JSON).</summary>
        public string Content { get; set; }
    }

    /// <summary>A site script of the tenant. Default load: Id, Title.</summary>
    public class TenantSiteScript : ClientObject
    {
        internal TenantSiteScript(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Title => GetProperty<string>(nameof(Title));
    }

    /// <summary>A site design to add with <see cref="Tenant.CreateSiteDesign"/>.</summary>
    public class TenantSiteDesignCreationInfo
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public Guid[] SiteScriptIds { get; set; }

        /// <summary>64 for a team site, 68 for a communication site.</summary>
        public string WebTemplate { get; set; }
    }

    /// <summary>A site design of the tenant. Default load: Id, Title.</summary>
    public class TenantSiteDesign : ClientObject
    {
        internal TenantSiteDesign(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public Guid Id => GetProperty<Guid>(nameof(Id));

        public string Title => GetProperty<string>(nameof(Title));
    }

    /// <summary>The outcome of one action of an applied site design. Default load: Title, Outcome, OutcomeText.</summary>
    public class TenantSiteScriptActionResult : ClientObject
    {
        internal TenantSiteScriptActionResult(ClientRuntimeContext context, ObjectPath path) : base(context, path)
        {
        }

        public string Title => GetProperty<string>(nameof(Title));

        public SiteScriptActionOutcome Outcome => GetProperty<SiteScriptActionOutcome>(nameof(Outcome));

        public string OutcomeText => GetProperty<string>(nameof(OutcomeText));
    }

    /// <summary>How an action of a site design went.</summary>
    public enum SiteScriptActionOutcome
    {
        Success = 0,
        Failure = 1,
        NoOp = 2,
        Exception = 3,
        SucceededWithException = 4
    }
}
