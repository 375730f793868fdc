/*
 * Reads and restores SharePoint content for one task: lists with their rows, item attachments,
 * navigation, site metadata, site scripts and list templates, and it creates sites, subsites,
 * lists, items, files and navigation nodes. Graph calls go through the injected Graph provider.
 * CSOM calls are queued on a client context with Load and sent by ExecuteQueryRetryAsync, all with
 * the same retry count. RestoreSiteMetadataAsync can move the SharePoint context to the restored
 * site's URL, and the other current-site members then use whatever site that context holds.
 * Missing objects mostly become null or a skipped step; other server errors propagate unless a
 * member logs them and returns false, or records them in the error handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Serilog;
using GraphList = Microsoft.Graph.List;
using GraphSite = Microsoft.Graph.Site;
using SharePointAttachment = JalveBex.Core.Office365.DTO.SharePoint.Attachment;
using SPFile = Microsoft.SharePoint.Client.File;
using SPList = Microsoft.SharePoint.Client.List;
using SPListItem = Microsoft.SharePoint.Client.ListItem;

namespace JalveBex.Core.Office365.Providers.SharePointProvider
{
    /// <summary>
    /// SharePoint operations of one task: Graph calls through the task's Graph provider, CSOM calls through its
    /// SharePoint context. Members without a site URL work on the context's current site
    /// (<see cref="SharePointContext.ClientContext"/>); members with one open their own context for that URL, and the
    /// tenant operations (site status, creation, recycle bin, site designs, owner) use a context of the admin site.
    /// The SharePoint context belongs to the caller, so disposing the provider leaves it open.
    /// </summary>
    public sealed class SharePointProvider : ISharePointProvider
    {
        /// <summary>
        /// Matches the constructor's parameters, so a provider can be made per task from that
        /// task's context, logger, Graph provider and error handler.
        /// </summary>
        public delegate ISharePointProvider Factory(SharePointContext sharePointContext, ILogger logger,
            IMSGraphProvider graphProvider, ErrorHandler errorHandler);

        /// <summary>Saved list templates are kept in the list template gallery under this extension.</summary>
        private const string TemplateExtension = ".stp";

        /// <summary>
        /// Passed to every ExecuteQueryRetryAsync call in this class, including the polling
        /// requests in WaitForOperationAsync.
        /// </summary>
        private const int RetryCount = 3;
        /// <summary>
        /// Used as the language of a new subsite or site collection when the metadata's Language is
        /// 0.
        /// </summary>
        private const int DefaultLanguage = 1033;

        /// <summary>Graph takes a file of up to 4 MB in one PUT; larger files go through an upload session.</summary>
        private const long SimpleUploadLimit = 4 * 1024 * 1024;

        /// <summary>Upload slices must be multiples of 320 KiB.</summary>
        private const int MaxSliceSize = 10 * 320 * 1024;

        /// <summary>
        /// Delay used by WaitForOperationAsync when the caller gives no positive interval and the
        /// operation reports no polling interval either.
        /// </summary>
        private static readonly TimeSpan DefaultPollingDelay = TimeSpan.FromSeconds(15);

        /// <summary>Server error codes of an object that is not there (file, list, item or node).</summary>
        private static readonly int[] NotFoundErrorCodes =
        {
            -2147024894, // 0x80070002 file or list not found
            -2147024809, // 0x80070057 no item or node with that id
            -2130575338  // 0x81020016 item does not exist
        };

        /// <summary>Fields that SharePoint sets itself; a restored item does not write them.</summary>
        private static readonly HashSet<string> ReadOnlyFields = new(StringComparer.OrdinalIgnoreCase)
        {
            "id", "ID", "ContentType", "ContentTypeId", "Attachments", "Edit", "LinkTitle", "LinkTitleNoMenu", "DocIcon",
            "ItemChildCount", "FolderChildCount", "AppAuthor", "AppEditor", "Author", "Editor", "AuthorLookupId",
            "EditorLookupId", "Created", "Modified", "GUID", "UniqueId", "FileRef", "FileLeafRef", "FileDirRef",
            "FSObjType", "ComplianceAssetId", "Order", "WorkflowVersion", "SMTotalSize"
        };

        /// <summary>
        /// Shared with the caller: its ClientContext is the current site behind SiteContext, and it
        /// hands out the per-URL, tenant and admin contexts used below.
        /// </summary>
        private readonly SharePointContext _sharePointContext;
        private readonly IMSGraphProvider _graphProvider;
        /// <summary>
        /// May be null; every use goes through ?., so errors are simply not recorded without it.
        /// Its keys are page URLs or navigation node URLs.
        /// </summary>
        private readonly ErrorHandler _errorHandler;

        public SharePointProvider(SharePointContext sharePointContext, ILogger logger, IMSGraphProvider graphProvider,
            ErrorHandler errorHandler)
        {
            // Only the error handler is optional; the SharePoint context, logger and Graph
            // provider throw ArgumentNullException when null.
            _sharePointContext = sharePointContext ?? throw new ArgumentNullException(nameof(sharePointContext));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _graphProvider = graphProvider ?? throw new ArgumentNullException(nameof(graphProvider));
            _errorHandler = errorHandler;
        }

        public ILogger Logger { get; }

        /// <summary>The context of the current site; it belongs to the SharePoint context, which disposes it.</summary>
        private ClientContext SiteContext =>
            _sharePointContext.ClientContext ?? throw new InvalidOperationException("The SharePoint context has no site.");

        /// <summary>
        /// Read on each use, so it is always the client the Graph provider holds at that moment.
        /// </summary>
        private GraphServiceClient GraphClient => _graphProvider.GraphClient;

        public async Task<List<ListDefinition>> GetListsAsync(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
            Logger.DebugWithSource("Site: {SiteUrl}", nameof(SharePointProvider), nameof(GetListsAsync), siteUrl);

            // Unlike SiteContext, this context is opened for the given URL and disposed when the
            // method ends.
            using var context = CreateClientContext(siteUrl);
            var lists = context.Web.Lists;
            context.Load(lists);
            // The first request fills the list collection, so the next step can enumerate it and
            // ask each list for its items.
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The rows of every list are read in one more request.
            var rows = lists.Select(list => (List: list, Items: list.GetItems(CamlQuery.CreateAllItemsQuery()))).ToList();
            // CreateAllItemsQuery asks for every item of every list, and no row limit is set here,
            // so all rows of the site come back in this one response.
            rows.ForEach(row => context.Load(row.Items));
            await context.ExecuteQueryRetryAsync(RetryCount);

            return rows.Select(row =>
            {
                // Each list becomes a definition, and its rows carry the site URL the caller
                // passed in.
                var definition = ToListDefinition(row.List);
                definition.ItemsRow = row.Items.Select(item => ToListItemsRow(siteUrl, item)).ToList();
                return definition;
            }).ToList();
        }

        public async Task<SiteMetadata> GetSiteMetadataAsync(GraphSite site, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(site);
            Logger.DebugWithSource("Site: {SiteUrl}", nameof(SharePointProvider), nameof(GetSiteMetadataAsync), site.WebUrl);

            // The Graph site supplies the id, names and dates. CSOM on the site's own URL supplies
            // the web, site collection and owner properties, all loaded in one request.
            using var context = CreateClientContext(site.WebUrl);
            var web = context.Web;
            var owner = context.Site.Owner;
            context.Load(web, w => w.Description, w => w.WebTemplate, w => w.Language, w => w.SiteLogoUrl,
                w => w.ServerRelativeUrl, w => w.RootFolder.WelcomePage, w => w.AllProperties);
            context.Load(context.Site, s => s.ShareByEmailEnabled, s => s.Classification);
            context.Load(owner);
            await context.ExecuteQueryRetryAsync(RetryCount);

            // AllProperties is the web's property bag. A site without GroupType gets IsPublic
            // false, and a site without GroupAlias gets a null Alias.
            var properties = web.AllProperties.FieldValues;
            // Missing Graph dates become default(DateTime). The display name falls back from
            // DisplayName to Name to WebUrl. Owner is null when the site collection reports none;
            // otherwise both DisplayName and Title take the owner's Title.
            return new SiteMetadata
            {
                DisplayName = FirstNonEmpty(site.DisplayName, site.Name, site.WebUrl),
                SiteId = site.Id,
                CreatedDateTime = site.CreatedDateTime?.UtcDateTime ?? default,
                LastModifiedDateTime = site.LastModifiedDateTime?.UtcDateTime ?? default,
                Description = web.Description,
                WebTemplate = web.WebTemplate,
                Language = web.Language,
                WebUrl = site.WebUrl,
                ServerRelativeUrl = web.ServerRelativeUrl,
                SiteLogoUrl = web.SiteLogoUrl,
                WelcomePage = web.RootFolder.WelcomePage,
                ShareByEmailEnabled = context.Site.ShareByEmailEnabled,
                Classification = context.Site.Classification,
                IsPublic = properties.TryGetValue("GroupType", out var groupType) && "Public".Equals(groupType?.ToString(), StringComparison.OrdinalIgnoreCase),
                Alias = properties.TryGetValue("GroupAlias", out var alias) ? alias?.ToString() : null,
                Owner = owner.ServerObjectIsNull == true ? null : new Selridor.DTO.SiteUserMetadata
                {
                    DisplayName = owner.Title,
                    Email = owner.Email,
                    Title = owner.Title,
                    UserPrincipalName = owner.UserPrincipalName,
                    LoginName = owner.LoginName,
                    PrincipalType = owner.PrincipalType,
                    IsSiteAdmin = owner.IsSiteAdmin
                },
                IsPersonal = IsPersonalSite(site)
            };
        }

        public async Task<NavigationMetadata> GetNavigationItemsAsync(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);

            using var context = CreateClientContext(siteUrl);
            var navigation = context.Web.Navigation;
            context.Load(navigation, n => n.UseShared);
            context.Load(navigation.QuickLaunch);
            context.Load(navigation.TopNavigationBar);
            // UseShared and both top-level collections come in one request.
            // GetNavigationNodesAsync needs the collections loaded, because it reads their Count
            // and items.
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The quick launch is walked completely before the top navigation bar, both through
            // the same context.
            return new NavigationMetadata
            {
                UseShared = navigation.UseShared,
                QuickLaunch = await GetNavigationNodesAsync(context, navigation.QuickLaunch),
                TopNavigationBar = await GetNavigationNodesAsync(context, navigation.TopNavigationBar)
            };
        }

        /// <summary>
        /// The template saved for a list is the file "{listId}.stp" in the list template gallery of the current site.
        /// </summary>
        public async Task<Template> GetRetryListTemplateAsync(string listId, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(listId);
            // A cancelled token fails before any request. After that, the token is used only while
            // the content is copied.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            // Works on the current site, not on a site given by URL. SiteContext throws
            // InvalidOperationException when the SharePoint context has no site.
            var context = SiteContext;
            // .stp is appended unless the id ends with it already, so the list id may be passed
            // with or without the extension.
            var fileName = TemplateFileName(listId);
            var file = TemplateFiles(context.Web).GetByUrl(fileName);
            context.Load(file, f => f.Name, f => f.Exists);
            try
            {
                // A missing file shows up either as a server exception with a not-found code or as
                // a file that loads with Exists false. Both end in the same ListTemplateException;
                // other server errors propagate.
                await context.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e) when (IsNotFound(e))
            {
                throw new ListTemplateException($"The list template '{fileName}' is missing in site '{context.Url}'.");
            }

            if (file.ServerObjectIsNull == true || !file.Exists)
            {
                throw new ListTemplateException($"The list template '{fileName}' is missing in site '{context.Url}'.");
            }

            // OpenBinaryStream only queues the read; its Value is filled by the following request.
            var content = file.OpenBinaryStream();
            await context.ExecuteQueryRetryAsync(RetryCount);

            // Title gets the list id as given and FileName the name the server reports.
            // ReadAllBytesAsync disposes the content stream after copying it.
            return new Template
            {
                Title = listId,
                FileName = file.Name,
                FileContent = await ReadAllBytesAsync(content.Value, cancellationToken)
            };
        }

        public async Task<int> CountRowListAsync(Guid listId)
        {
            var context = SiteContext;
            var list = context.Web.Lists.GetById(listId);
            // ItemCount is the count the list itself keeps, so no item is loaded. There is no
            // not-found handling here, so a failing request propagates.
            context.Load(list, l => l.ItemCount);
            await context.ExecuteQueryRetryAsync(RetryCount);

            return list.ItemCount;
        }

        public async IAsyncEnumerable<AttachmentListItemFile> GetAttachmentFilesForListItem(Guid listId, string listItemId)
        {
            // As an async iterator, nothing runs, not even this argument check, until the caller
            // starts enumerating.
            ArgumentException.ThrowIfNullOrWhiteSpace(listItemId);

            var context = SiteContext;
            // int.Parse throws FormatException for an id that is not a whole number, before any
            // request is sent.
            var attachments = context.Web.Lists.GetById(listId).GetItemById(int.Parse(listItemId)).AttachmentFiles;
            context.Load(attachments);
            await context.ExecuteQueryRetryAsync(RetryCount);

            // Each attachment's content is read through its file, one attachment at a time.
            foreach (var attachment in attachments)
            {
                var content = context.Web.GetFileByServerRelativePath(attachment.ServerRelativePath).OpenBinaryStream();
                // Each file read is a request of its own, so an item with n attachments takes n +
                // 1 requests. No cancellation token is used for the copy.
                await context.ExecuteQueryRetryAsync(RetryCount);

                yield return new AttachmentListItemFile(
                    new SharePointAttachment(attachment.FileName, attachment.FileNameAsPath, attachment.ServerRelativePath,
                        attachment.ServerRelativeUrl),
                    await ReadAllBytesAsync(content.Value, CancellationToken.None));
            }
        }

        /// <summary>
        /// The item is looked up by its id in the list. An existing item is left as it is unless overwrite is set;
        /// then its fields are written again and attachments of the same name are replaced.
        /// </summary>
        public async Task<string> CreateOrUpdateListItemAsync(SharePointListItem itemAndAttachments, bool overwrite, Guid listId)
        {
            // Throws when either the wrapper or its ListItem is null; the exception names the
            // wrapper parameter in both cases.
            ArgumentNullException.ThrowIfNull(itemAndAttachments?.ListItem, nameof(itemAndAttachments));
            var row = itemAndAttachments.ListItem;

            var context = SiteContext;
            var list = context.Web.Lists.GetById(listId);
            // The lookup uses the backed-up item's numeric Id, so it matches whatever item now has
            // that id in the target list.
            var existing = await GetListItemIfExistAsync(context, list, row.Id);

            if (existing != null && !overwrite)
            {
                Logger.DebugWithSource("Item {ItemId} exists in list {ListId}, skipped", nameof(SharePointProvider),
                    nameof(CreateOrUpdateListItemAsync), row.Id, listId);
                // A skipped item returns its existing id, and its fields and attachments stay as
                // they are.
                return existing.Id.ToString();
            }

            // With overwrite, the existing item is reused and keeps its id. Otherwise a new item
            // gets an id chosen by the server, which can differ from the backed-up one.
            var item = existing ?? list.AddItem(new ListItemCreationInformation());
            // Only plain, writable values are copied. Read-only fields, annotations, names
            // starting with an underscore and structured values never reach the item.
            foreach (var (name, value) in WritableColumns(row.Columns))
            {
                item[name] = value;
            }

            item.Update();
            context.Load(item, i => i.Id);
            // The Id is loaded in the same request as the update. A new item has no id before that
            // request, and the attachments need it.
            await context.ExecuteQueryRetryAsync(RetryCount);

            // Same-name attachments are replaced only when an existing item was overwritten; a
            // newly added item cannot have any.
            await AddAttachmentsAsync(context, list, item.Id, itemAndAttachments.AttachmentFiles, existing != null);

            return item.Id.ToString();
        }

        public async Task DeleteTemplateAsync(string siteUrl, string templateName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(templateName);

            using var context = CreateClientContext(siteUrl);
            var file = TemplateFiles(context.Web).GetByUrl(TemplateFileName(templateName));
            context.Load(file, f => f.Exists);
            try
            {
                // A template that is not there, whether by a not-found code or by Exists false,
                // ends the method quietly, so deleting it twice does no harm.
                await context.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e) when (IsNotFound(e))
            {
                return;
            }

            if (file.ServerObjectIsNull == true || !file.Exists)
            {
                return;
            }

            // The file itself is removed with a second request.
            file.DeleteObject();
            await context.ExecuteQueryRetryAsync(RetryCount);
        }

        /// <summary>A new context that the caller owns and must dispose.</summary>
        public ClientContext GetClientContextForTenant()
        {
            return _sharePointContext.GetClientContextForTenant();
        }

        public async Task<ListDefinition> GetListIfExistAsync(Guid listId)
        {
            var context = SiteContext;
            var list = context.Web.Lists.GetById(listId);
            // Loads the list's default properties, which ToListDefinition reads. Only the
            // not-found codes mean that there is no list; other server errors propagate.
            context.Load(list);
            try
            {
                await context.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e) when (IsNotFound(e))
            {
                return null;
            }

            return list.ServerObjectIsNull == true ? null : ToListDefinition(list);
        }

        /// <summary>Uploads the template into the list template gallery, replacing one of the same name.</summary>
        public async Task<bool> TryCreateTemplateAsync(string webUrl, string templateName, byte[] templateFile)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(templateName);
            ArgumentNullException.ThrowIfNull(templateFile);

            try
            {
                // The context is opened inside the try block. A blank webUrl still escapes,
                // because CreateClientContext throws ArgumentException and the filter does not
                // catch it.
                using var context = CreateClientContext(webUrl);
                // Overwrite replaces a template file of the same name. The file name is the
                // template name, with .stp added when needed.
                TemplateFiles(context.Web).Add(new FileCreationInformation
                {
                    Url = TemplateFileName(templateName),
                    Content = templateFile,
                    Overwrite = true
                });
                await context.ExecuteQueryRetryAsync(RetryCount);
                return true;
            }
            catch (Exception e) when (e is ServerException or WebException)
            {
                // Server and web errors are logged and reported as false; any other exception
                // propagates.
                Logger.WarningWithSource(e, "Can't create list template {TemplateName} in {WebUrl}", nameof(SharePointProvider),
                    nameof(TryCreateTemplateAsync), templateName, webUrl);
                return false;
            }
        }

        /// <summary>Null when Graph has no site with this id.</summary>
        public async Task<GraphSite> GetSiteByIdAsync(string siteId, CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);

            try
            {
                // Only a 404 from Graph becomes null; other service errors and cancellation
                // propagate.
                return await GraphClient.Sites[siteId].Request().GetAsync(token);
            }
            catch (ServiceException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>The welcome page is relative to the site, e.g. SitePages/Home.aspx.</summary>
        public async Task<bool> SetWelcomePage(string siteUrl, string welcomePage)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(welcomePage);

            try
            {
                using var context = CreateClientContext(siteUrl);
                var rootFolder = context.Web.RootFolder;
                // The welcome page is set on the root folder of the web at siteUrl and sent in one
                // request.
                rootFolder.WelcomePage = welcomePage;
                rootFolder.Update();
                await context.ExecuteQueryRetryAsync(RetryCount);
                return true;
            }
            catch (Exception e) when (e is ServerException or WebException)
            {
                // A failure is logged and reported as false. Errors of other types propagate,
                // including the ArgumentException for a blank siteUrl.
                Logger.WarningWithSource(e, "Can't set welcome page {WelcomePage} of {SiteUrl}", nameof(SharePointProvider),
                    nameof(SetWelcomePage), welcomePage, siteUrl);
                return false;
            }
        }

        /// <summary>
        /// Pages of the Site Pages library that are drafts are published, checked-out ones checked in as a major
        /// version. A page that fails is recorded and the others still go on.
        /// </summary>
        public async Task PublishPages(string siteUrl)
        {
            using var context = CreateClientContext(siteUrl);
            // Every item of the library is read. Items whose File has no server object are dropped
            // by the filter below.
            var items = context.Web.Lists.EnsureSitePagesLibrary().GetItems(CamlQuery.CreateAllItemsQuery());
            context.Load(items);
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The file properties of all items are loaded in one extra request rather than one
            // request per page.
            var files = items.Select(item => item.File).ToList();
            foreach (var file in files)
            {
                context.Load(file, f => f.ServerRelativeUrl, f => f.Level, f => f.CheckOutType);
            }

            await context.ExecuteQueryRetryAsync(RetryCount);

            // Pages already published are skipped. Every other page gets a request of its own, so
            // one failing page does not stop the others.
            foreach (var file in files.Where(f => f.ServerObjectIsNull != true && f.Level != FileLevel.Published))
            {
                try
                {
                    if (file.CheckOutType != CheckOutType.None)
                    {
                        // A checked-out page gets a major check-in; a page that is not checked out
                        // is published directly.
                        file.CheckIn(string.Empty, CheckinType.MajorCheckIn);
                    }
                    else
                    {
                        file.Publish(string.Empty);
                    }

                    await context.ExecuteQueryRetryAsync(RetryCount);
                    // A success clears any error recorded earlier for the same page URL, so a
                    // later attempt that works leaves no old error behind.
                    _errorHandler?.ClearError(file.ServerRelativeUrl);
                }
                catch (ServerException e)
                {
                    Logger.WarningWithSource(e, "Can't publish page {PageUrl}", nameof(SharePointProvider), nameof(PublishPages),
                        file.ServerRelativeUrl);
                    // Only ServerException is caught here; any other exception ends the whole
                    // method.
                    _errorHandler?.SetError(file.ServerRelativeUrl, e);
                }
            }
        }

        public async Task<ISiteDrivesCollectionPage> GetSiteDrivesCollectionPage(string siteId, CancellationToken token,
            List<QueryOption> queryOptions = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);

            // queryOptions may be null. Only the first page is returned; the caller follows
            // NextPageRequest for the rest.
            return await GraphClient.Sites[siteId].Drives.Request(queryOptions).GetAsync(token);
        }

        /// <summary>
        /// From the tenant's view of the site collection: an active, unlocked site is Ready, one being created is
        /// Provisioning, an unknown or recycled one is NotFound, and a read-only or locked one is Error.
        /// </summary>
        public async Task<SiteStatus> GetSiteStatusAsync(string siteUrl)
        {
            // A blank URL counts as NotFound without asking the tenant.
            if (string.IsNullOrWhiteSpace(siteUrl))
            {
                return SiteStatus.NotFound;
            }

            // The site status is read from the tenant through the admin context, not through a
            // context of the site itself.
            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            var properties = new Tenant(adminContext).GetSitePropertiesByUrl(siteUrl, false);
            adminContext.Load(properties, p => p.Status, p => p.LockState);
            try
            {
                // Any server error here, not only a not-found code, is logged at debug level and
                // read as NotFound.
                await adminContext.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e)
            {
                Logger.DebugWithSource(e, "No site at {SiteUrl}", nameof(SharePointProvider), nameof(GetSiteStatusAsync), siteUrl);
                return SiteStatus.NotFound;
            }

            if (properties.ServerObjectIsNull == true)
            {
                return SiteStatus.NotFound;
            }

            // Status Active with LockState null or Unlock gives Ready. Active with any other lock
            // state, or any status not listed here, gives Error.
            return properties.Status switch
            {
                "Active" when properties.LockState is null or "Unlock" => SiteStatus.Ready,
                "Creating" => SiteStatus.Provisioning,
                "Recycled" => SiteStatus.NotFound,
                _ => SiteStatus.Error
            };
        }

        /// <summary>
        /// Creates a list from the saved template of that name in the current site's list template gallery, or from
        /// the list's own template type when no template name is given.
        /// </summary>
        public async Task<ListDefinition> CreateListAsync(ListDefinition list, string templateName)
        {
            ArgumentNullException.ThrowIfNull(list);

            // The list is created in the current site of the SharePoint context.
            var context = SiteContext;
            var creation = new ListCreationInformation
            {
                Title = list.Title,
                Description = list.Description,
                TemplateType = list.TemplateType
            };

            // With a template name, the site's custom list templates are loaded in a request of
            // their own. The match then supplies the template, its feature id and its template
            // type, which replaces the list's TemplateType.
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                var templates = context.Site.GetCustomListTemplates(context.Web);
                context.Load(templates);
                await context.ExecuteQueryRetryAsync(RetryCount);

                // A template matches by display name or by internal name with .stp added, both
                // ignoring case. For 'Tasks', that is a Name of 'Tasks' or an InternalName of
                // 'Tasks.stp'.
                var template = templates.FirstOrDefault(t =>
                                   string.Equals(t.Name, templateName, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(t.InternalName, TemplateFileName(templateName), StringComparison.OrdinalIgnoreCase))
                               ?? throw new ListTemplateException($"The list template '{templateName}' is missing in site '{context.Url}'.");

                creation.ListTemplate = template;
                creation.TemplateFeatureId = template.FeatureId;
                creation.TemplateType = template.ListTemplateTypeKind;
            }

            var created = context.Web.Lists.Add(creation);
            // Hidden and ContentTypesEnabled are written only when the definition has a value for
            // them; quick launch visibility is always written.
            if (list.Hidden.HasValue)
            {
                created.Hidden = list.Hidden.Value;
            }

            if (list.ContentTypesEnabled.HasValue)
            {
                created.ContentTypesEnabled = list.ContentTypesEnabled.Value;
            }

            created.OnQuickLaunch = list.ShowInSiteNavigation;
            created.Update();
            // The new list is loaded in the request that creates it, so the returned definition
            // carries what the server made, including its id.
            context.Load(created);
            await context.ExecuteQueryRetryAsync(RetryCount);

            return ToListDefinition(created);
        }

        /// <summary>
        /// Every site Graph finds in the tenant, personal sites left out, and their subsites (with their parent's id).
        /// The group of a group-connected site comes from the tenant's Microsoft 365 groups.
        /// </summary>
        public async IAsyncEnumerable<SharePointSiteEntity> GetSitesAsync([EnumeratorCancellation] CancellationToken token)
        {
            // The group map is built first, so each site entity below can be marked with its group
            // id and team flag.
            var groupSites = await GetGroupSitesAsync(token);
            // Keyed by Graph site id, ignoring case, so a site that shows up on two result pages
            // is kept once.
            var sites = new Dictionary<string, SharePointSiteEntity>(StringComparer.OrdinalIgnoreCase);
            var topSites = new List<GraphSite>();

            var page = await GraphClient.Sites.GetAllSites().Request().GetAsync(token);
            while (page != null)
            {
                foreach (var site in page.CurrentPage.Where(s => !IsPersonalSite(s)))
                {
                    // Only sites added for the first time go into topSites, so each one is walked
                    // for subsites once.
                    if (sites.TryAdd(site.Id, ToSiteEntity(site, null, groupSites)))
                    {
                        topSites.Add(site);
                    }
                }

                // Pages are followed until Graph returns no next page.
                page = page.NextPageRequest is null ? null : await page.NextPageRequest.GetAsync(token);
            }

            // The search may list subsites too; their parent is known only from walking down from the sites above.
            foreach (var site in topSites)
            {
                // Subsites are walked depth first. A site found again there has its entry replaced
                // by one that carries its parent id.
                await AddSubSitesAsync(site.Id, sites, groupSites, token);
            }

            // Nothing is yielded until the whole tenant has been read, so the first entity arrives
            // only after all requests are done.
            foreach (var site in sites.Values)
            {
                yield return site;
            }
        }

        /// <summary>
        /// Creates the subsite under the parent site named in the metadata, with its template and language, and
        /// returns it as Graph sees it.
        /// </summary>
        public async Task<GraphSite> CreateSubSiteAsync(SiteMetadata metadata, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(metadata);
            ArgumentException.ThrowIfNullOrWhiteSpace(metadata.WebUrl, nameof(metadata.WebUrl));

            // A blank ParentSiteId and a parent that Graph cannot find both end in
            // ParentSiteNotFoundException.
            var parent = string.IsNullOrWhiteSpace(metadata.ParentSiteId)
                ? null
                : await GetSiteByIdAsync(metadata.ParentSiteId, token);
            if (parent is null)
            {
                throw new ParentSiteNotFoundException(metadata.ParentSiteId);
            }

            // The subsite is added through a context opened on the parent's URL.
            using var context = CreateClientContext(parent.WebUrl);
            // Url is the last path segment of the backed-up URL, unescaped: a WebUrl ending in
            // '/sites/a/My%20Sub/' gives 'My Sub'. A Language of 0 becomes DefaultLanguage.
            var web = context.Web.Webs.Add(new WebCreationInformation
            {
                Url = Uri.UnescapeDataString(metadata.WebUrl.TrimEnd('/').Split('/').Last()),
                Title = metadata.DisplayName,
                Description = metadata.Description,
                Language = metadata.Language == 0 ? DefaultLanguage : (int)metadata.Language,
                WebTemplate = metadata.WebTemplate,
                UseSamePermissionsAsParentSite = metadata.UseSamePermissionsAsParentSite
            });
            context.Load(web, w => w.Url);
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The new web is looked up in Graph by its URL; if Graph does not find it,
            // SiteNotFoundException is thrown.
            return await GetSiteByUrlAsync(web.Url, token) ?? throw new SiteNotFoundException(web.Url);
        }

        public async Task<GraphSite> GetGroupSite(string id, CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(id);

            // 'root' addresses the group's root site. Errors, including a missing group, propagate
            // as ServiceException.
            return await GraphClient.Groups[id].Sites["root"].Request().GetAsync(token);
        }

        /// <summary>Groups whose display name is exactly the given one, by id.</summary>
        public async Task<Dictionary<string, string>> GetGroupsByName(string groupName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(groupName);

            var groups = new Dictionary<string, string>();
            // Single quotes are doubled for the OData filter, so a'b is sent as 'a''b'. Only id
            // and displayName are requested.
            var page = await GraphClient.Groups.Request()
                .Filter($"displayName eq '{groupName.Replace("'", "''")}'")
                .Select("id,displayName")
                .GetAsync();
            while (page != null)
            {
                // Returned groups are checked again by case-insensitive equality before they are
                // kept. The dictionary maps each id to its display name.
                foreach (var group in page.CurrentPage.Where(g => string.Equals(g.DisplayName, groupName, StringComparison.OrdinalIgnoreCase)))
                {
                    groups[group.Id] = group.DisplayName;
                }

                // Paging requests are sent without a cancellation token.
                page = page.NextPageRequest is null ? null : await page.NextPageRequest.GetAsync();
            }

            return groups;
        }

        /// <summary>
        /// Adds the backed-up quick launch and top navigation nodes, with their children, that the site does not
        /// have yet (same title and URL); nodes already there are kept. A node that fails is recorded and skipped.
        /// </summary>
        public async Task RestoreNavigationAsync(string siteUrl, NavigationMetadata navigationMetadata)
        {
            ArgumentNullException.ThrowIfNull(navigationMetadata);

            using var context = CreateClientContext(siteUrl);
            var navigation = context.Web.Navigation;
            // UseShared is sent in a request of its own, before any node is compared.
            navigation.UseShared = navigationMetadata.UseShared;
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The quick launch is restored before the top navigation bar. Errors of single nodes
            // are recorded, not thrown.
            await RestoreNavigationNodesAsync(context, navigation.QuickLaunch, navigationMetadata.QuickLaunch);
            await RestoreNavigationNodesAsync(context, navigation.TopNavigationBar, navigationMetadata.TopNavigationBar);
        }

        public async Task<string> GetRootSiteUrlAsync()
        {
            // This tenant context is disposed once the site URL has been read.
            using var context = _sharePointContext.GetClientContextForTenant();
            context.Load(context.Site, s => s.Url);
            await context.ExecuteQueryRetryAsync(RetryCount);

            return context.Site.Url;
        }

        /// <summary>
        /// A URL (https://host/path, the tenant root being https://host) or a Graph site id; null when Graph has no
        /// such site.
        /// </summary>
        public async Task<GraphSite> GetSiteByUrlAsync(string siteUrl, CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);

            ISiteRequestBuilder site;
            // Only http and https URLs are translated; anything else is passed on as a Graph site
            // id.
            if (Uri.TryCreate(siteUrl, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
                // Graph addresses a site by host and path as 'host:/path:'. For host h and path
                // /sites/hr the id is 'h:/sites/hr:', and a URL without a path uses the host
                // alone. The path is unescaped and its trailing slash trimmed first.
                site = path.Length == 0 ? GraphClient.Sites[uri.Host] : GraphClient.Sites[$"{uri.Host}:{path}:"];
            }
            else
            {
                site = GraphClient.Sites[siteUrl];
            }

            try
            {
                // A 404 gives null; other service errors propagate.
                return await site.Request().GetAsync(token);
            }
            catch (ServiceException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public bool CheckIfSubSite(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);

            // A string that is not an absolute URL is checked as it stands. A path such as
            // /sites/hr or /teams/x counts as a subsite; the tenant root '/' does not.
            var path = Uri.TryCreate(siteUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath : siteUrl;
            return path.Contains("sites/", StringComparison.OrdinalIgnoreCase) ||
                   path.Contains("teams/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a site collection at the metadata's URL with its web template (e.g. STS#3), owner and language,
        /// waits until it is made and returns it as Graph sees it.
        /// </summary>
        public async Task<GraphSite> CreateOtherSiteAsync(SiteMetadata metadata, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(metadata);
            ArgumentException.ThrowIfNullOrWhiteSpace(metadata.WebUrl, nameof(metadata.WebUrl));
            // The template is required before any request is sent.
            if (string.IsNullOrWhiteSpace(metadata.WebTemplate))
            {
                throw new SiteTemplateException($"The site '{metadata.WebUrl}' has no web template.");
            }

            // The owner is the first non-blank value of user principal name, email and login name.
            // Without any of them, OwnerNotExistException names the site id, or the URL when there
            // is no id.
            var owner = FirstNonEmpty(metadata.Owner?.UserPrincipalName, metadata.Owner?.Email, metadata.Owner?.LoginName)
                        ?? throw new OwnerNotExistException(metadata.SiteId ?? metadata.WebUrl);

            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            var operation = new Tenant(adminContext).CreateSite(new SiteCreationProperties
            {
                Url = metadata.WebUrl,
                Title = metadata.DisplayName,
                Owner = owner,
                Template = metadata.WebTemplate,
                Lcid = metadata.Language == 0 ? DefaultLanguage : metadata.Language
            });
            // IsComplete and PollingInterval are loaded with the creation request, because
            // WaitForOperationAsync reads both.
            adminContext.Load(operation, o => o.IsComplete, o => o.PollingInterval);
            await adminContext.ExecuteQueryRetryAsync(RetryCount);

            // With no interval given, the wait uses the operation's own polling interval, or else
            // the default delay.
            await WaitForOperationAsync(adminContext, operation, null, token);

            // Once the operation is complete, the new site is looked up by the requested URL.
            return await GetSiteByUrlAsync(metadata.WebUrl, token) ?? throw new SiteNotFoundException(metadata.WebUrl);
        }

        /// <summary>
        /// Returns the document library of that title or web URL when the site has one, else creates it.
        /// </summary>
        public async Task<GraphList> CreateDocumentListAsync(string siteId, string title, string webUrl, string siteUrl,
            CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(title);

            var lists = GraphClient.Sites[siteId].Lists;
            // The site's lists are searched page by page, and the search stops at the first
            // library that matches.
            var page = await lists.Request().GetAsync(token);
            while (page != null)
            {
                // A match must be a document library and have either the given web URL (compared
                // by SameUrl) or the given title, ignoring case. A list of another template with
                // the same title does not count.
                var existing = page.CurrentPage.FirstOrDefault(l =>
                    l.ListInfo?.Template == Features.Sharepoint.ListTemplate.DocumentLibrary &&
                    (SameUrl(l.WebUrl, webUrl) || string.Equals(l.DisplayName, title, StringComparison.OrdinalIgnoreCase)));
                if (existing != null)
                {
                    return existing;
                }

                page = page.NextPageRequest is null ? null : await page.NextPageRequest.GetAsync(token);
            }

            Logger.DebugWithSource("Creating document library {Title} in {SiteUrl}", nameof(SharePointProvider),
                nameof(CreateDocumentListAsync), title, siteUrl);

            // The library is created through Graph with only a display name and the document
            // library template.
            return await lists.Request().AddAsync(new GraphList
            {
                DisplayName = title,
                ListInfo = new ListInfo { Template = Features.Sharepoint.ListTemplate.DocumentLibrary }
            }, token);
        }

        /// <summary>
        /// Writes the file at the path under the library's root, replacing a file of that name; large or unseekable
        /// content goes through an upload session.
        /// </summary>
        public async Task<DriveItem> CreateFileAsync(string siteId, string rootDriveId, string filePath, Stream fileContent,
            CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(rootDriveId);
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentNullException.ThrowIfNull(fileContent);

            // The path starts from the root of the given drive, and leading slashes are dropped,
            // so '/a/b.txt' and 'a/b.txt' address the same item.
            var item = GraphClient.Sites[siteId].Drives[rootDriveId].Root.ItemWithPath(filePath.TrimStart('/'));
            // A simple upload needs a seekable stream whose remaining bytes, counted from its
            // current position, fit the limit. 3 MB left gives one PUT; 5 MB left, or a stream
            // that cannot seek, goes through a session.
            if (fileContent.CanSeek && fileContent.Length - fileContent.Position <= SimpleUploadLimit)
            {
                return await item.Content.Request().PutAsync<DriveItem>(fileContent, token);
            }

            // The session is created with conflict behavior replace, so an existing file at that
            // path is overwritten.
            var uploadSession = await item.CreateUploadSession(new DriveItemUploadableProperties
            {
                AdditionalData = new Dictionary<string, object> { { "@microsoft.graph.conflictBehavior", "replace" } }
            }).Request().PostAsync(token);

            var content = fileContent;
            // A stream that cannot seek is first copied into memory, so the upload task gets a
            // stream with a position and a length. The whole file is then held in memory.
            if (!fileContent.CanSeek)
            {
                content = new MemoryStream();
                await fileContent.CopyToAsync(content, token);
                content.Position = 0;
            }

            try
            {
                // Slices are 3,276,800 bytes each. An upload that does not succeed throws instead
                // of returning an item.
                var result = await new LargeFileUploadTask<DriveItem>(uploadSession, content, MaxSliceSize).UploadAsync();
                return result.UploadSucceeded
                    ? result.ItemResponse
                    : throw new InvalidOperationException($"The upload of '{filePath}' did not complete.");
            }
            finally
            {
                // Only a buffer made here is disposed; the caller's stream is left open.
                if (!ReferenceEquals(content, fileContent))
                {
                    await content.DisposeAsync();
                }
            }
        }

        /// <summary>The site script (JSON) that describes the site, with its branding, theme, regional settings and sharing.</summary>
        public async Task<string> GetSiteDesignAsync(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);

            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            // IncludedLists is empty, so the script describes the site without any of its lists.
            var script = new Tenant(adminContext).GetSiteScriptFromWeb(siteUrl, new TenantSiteScriptSerializationInfo
            {
                IncludeBranding = true,
                IncludeTheme = true,
                IncludeRegionalSettings = true,
                IncludeSiteExternalSharingCapability = true,
                IncludeLinksToExportedItems = true,
                IncludedLists = Array.Empty<string>()
            });
            await adminContext.ExecuteQueryRetryAsync(RetryCount);

            // Warnings from the export are logged, not thrown. A null result gives a null return
            // value.
            foreach (var warning in script.Value?.Warnings ?? Array.Empty<string>())
            {
                Logger.WarningWithSource("Site script of {SiteUrl}: {Warning}", nameof(SharePointProvider),
                    nameof(GetSiteDesignAsync), siteUrl, warning);
            }

            return script.Value?.JSON;
        }

        /// <summary>
        /// Adds the site script and a site design for the site's kind of template to the tenant, applies the design to
        /// the site, and removes both again.
        /// </summary>
        public async Task RestoreSiteDesignAsync(string siteUrl, string jsonSiteScript, string webTemplate)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
            // An empty script means there is nothing to apply, and no tenant object is created.
            if (string.IsNullOrWhiteSpace(jsonSiteScript))
            {
                return;
            }

            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            var tenant = new Tenant(adminContext);
            // The same constant is the title of both the temporary script and the temporary
            // design.
            var title = Features.Sharepoint.SharePointConsts.SiteScriptGuid;

            var script = tenant.CreateSiteScript(new TenantSiteScriptCreationInfo { Title = title, Content = jsonSiteScript });
            adminContext.Load(script, s => s.Id);
            // The script's Id is loaded because the design refers to it.
            await adminContext.ExecuteQueryRetryAsync(RetryCount);

            // The nested finally blocks remove the design and then the script, even when creating
            // or applying the design fails, so the tenant keeps neither. The design is deleted
            // before the script.
            try
            {
                var design = tenant.CreateSiteDesign(new TenantSiteDesignCreationInfo
                {
                    Title = title,
                    SiteScriptIds = new[] { script.Id },
                    // 68 is the communication site template of site designs, 64 the team site one.
                    WebTemplate = !string.IsNullOrEmpty(webTemplate) && webTemplate.GetSiteType() == SharePointSiteType.CommunicationSite
                        ? "68"
                        : "64"
                });
                adminContext.Load(design, d => d.Id);
                // The design's Id is loaded so the design can be applied and deleted.
                await adminContext.ExecuteQueryRetryAsync(RetryCount);

                try
                {
                    var results = tenant.ApplySiteDesign(siteUrl, design.Id);
                    adminContext.Load(results);
                    await adminContext.ExecuteQueryRetryAsync(RetryCount);

                    // Actions that neither succeeded nor were a no-op are logged as warnings; they
                    // do not fail the restore.
                    foreach (var result in results.Where(r => r.Outcome is not (SiteScriptActionOutcome.Success or SiteScriptActionOutcome.NoOp)))
                    {
                        Logger.WarningWithSource("Site design action {Action} on {SiteUrl}: {Outcome} {OutcomeText}",
                            nameof(SharePointProvider), nameof(RestoreSiteDesignAsync), result.Title, siteUrl, result.Outcome,
                            result.OutcomeText);
                    }
                }
                finally
                {
                    tenant.DeleteSiteDesign(design.Id);
                    await adminContext.ExecuteQueryRetryAsync(RetryCount);
                }
            }
            finally
            {
                tenant.DeleteSiteScript(script.Id);
                await adminContext.ExecuteQueryRetryAsync(RetryCount);
            }
        }

        /// <summary>
        /// When the tenant's recycle bin holds a site at that URL, restores it and waits until it is back, polling at
        /// the given interval.
        /// </summary>
        public async Task RestoreDeletedSiteFromRecycledBinAsync(string siteUrl, string siteDisplayName,
            TimeSpan restoreDeletedSiteInterval, CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);

            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            var tenant = new Tenant(adminContext);
            var deletedSite = tenant.GetDeletedSitePropertiesByUrl(siteUrl);
            adminContext.Load(deletedSite, d => d.Status);
            try
            {
                // Any server error is read as meaning there is no deleted site, and the method
                // ends quietly.
                await adminContext.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e)
            {
                Logger.DebugWithSource(e, "No deleted site at {SiteUrl}", nameof(SharePointProvider),
                    nameof(RestoreDeletedSiteFromRecycledBinAsync), siteUrl);
                return;
            }

            // Only a deleted site whose status is Recycled is restored; a site with any other
            // status is left as it is.
            if (deletedSite.ServerObjectIsNull == true || deletedSite.Status != Features.Sharepoint.DeletedSiteStatus.Recycled)
            {
                return;
            }

            Logger.Information("Restoring site {SiteName} ({SiteUrl}) from the recycle bin", siteDisplayName, siteUrl);
            var operation = tenant.RestoreDeletedSite(siteUrl);
            adminContext.Load(operation, o => o.IsComplete, o => o.PollingInterval);
            await adminContext.ExecuteQueryRetryAsync(RetryCount);

            // The caller's interval is used when it is positive. Otherwise the operation's own
            // interval is used, and then the default delay.
            await WaitForOperationAsync(adminContext, operation, restoreDeletedSiteInterval, token);
        }

        /// <summary>
        /// Writes the site's title, description, logo, sharing and classification, and makes the restored site the
        /// current site of the SharePoint context. Returns the site collection with Id, Url and RootWeb.Id loaded.
        /// </summary>
        public async Task<Microsoft.SharePoint.Client.Site> RestoreSiteMetadataAsync(SiteMetadata metadata)
        {
            ArgumentNullException.ThrowIfNull(metadata);
            ArgumentException.ThrowIfNullOrWhiteSpace(metadata.WebUrl, nameof(metadata.WebUrl));

            // SameUrl ignores case, escaping and trailing slashes, so UpdateClientContext is
            // called only when the context points at another site.
            if (!SameUrl(_sharePointContext.ClientContext?.Url, metadata.WebUrl))
            {
                _sharePointContext.UpdateClientContext(metadata.WebUrl);
            }

            var context = SiteContext;
            var web = context.Web;
            // An empty display name or logo URL leaves the current value. Description is written
            // whenever it is not null, so an empty one clears it.
            if (!string.IsNullOrEmpty(metadata.DisplayName))
            {
                web.Title = metadata.DisplayName;
            }

            if (metadata.Description != null)
            {
                web.Description = metadata.Description;
            }

            if (!string.IsNullOrEmpty(metadata.SiteLogoUrl))
            {
                web.SiteLogoUrl = metadata.SiteLogoUrl;
            }

            web.Update();

            var site = context.Site;
            // ShareByEmailEnabled is always written; Classification is written only when it is not
            // null.
            site.ShareByEmailEnabled = metadata.ShareByEmailEnabled;
            if (metadata.Classification != null)
            {
                site.Classification = metadata.Classification;
            }

            // The web and site changes and the loads go in one request. RootWeb.Id is loaded
            // through the site's root web.
            context.Load(site, s => s.Id, s => s.Url, s => s.RootWeb.Id);
            await context.ExecuteQueryRetryAsync(RetryCount);

            return site;
        }

        /// <summary>The owner of the current site collection, or null when it has none.</summary>
        public async Task<Microsoft.SharePoint.Client.User> GetSiteOwner()
        {
            var context = SiteContext;
            var owner = context.Site.Owner;
            context.Load(owner);
            await context.ExecuteQueryRetryAsync(RetryCount);

            return owner.ServerObjectIsNull == true ? null : owner;
        }

        /// <summary>
        /// Makes the user (ensured in the current site first, so an unknown name fails here) the owner of the current
        /// site collection.
        /// </summary>
        public async Task SetSiteOwner(string ownerName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ownerName);

            var context = SiteContext;
            // The user and the site collection URL come back in one request. The URL then
            // addresses the site's properties in the tenant.
            var user = context.Web.EnsureUser(ownerName);
            context.Load(user);
            context.Load(context.Site, s => s.Url);
            await context.ExecuteQueryRetryAsync(RetryCount);

            using var adminContext = _sharePointContext.GetClientContextForTenantAdmin();
            var properties = new Tenant(adminContext).GetSitePropertiesByUrl(context.Site.Url, false);
            // The tenant owner is set to the user's email, or to the given name when the user has
            // no email.
            properties.Owner = string.IsNullOrEmpty(user.Email) ? ownerName : user.Email;
            properties.Update();
            await adminContext.ExecuteQueryRetryAsync(RetryCount);
        }

        /// <summary>
        /// Links a page of the current site's Site Pages library (its file name, e.g. Home.aspx) in the quick launch.
        /// A link of the same name is kept, or replaced when overwrite is set.
        /// </summary>
        public async Task CreateLinkAsync(string linkUrl, bool overwrite)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(linkUrl);

            var context = SiteContext;
            var web = context.Web;
            var quickLaunch = web.Navigation.QuickLaunch;
            context.Load(web, w => w.ServerRelativeUrl);
            context.Load(quickLaunch);
            await context.ExecuteQueryRetryAsync(RetryCount);

            // The link title is the file name without its extension, so 'Home.aspx' gives 'Home'.
            // Existing nodes are matched by that title, ignoring case.
            var title = System.IO.Path.GetFileNameWithoutExtension(linkUrl);
            var existing = quickLaunch.Where(n => string.Equals(n.Title, title, StringComparison.OrdinalIgnoreCase)).ToList();
            if (existing.Count > 0 && !overwrite)
            {
                return;
            }

            // With overwrite, every node with the same title is deleted, and the new node is added
            // at the end of the quick launch in the same request.
            existing.ForEach(node => node.DeleteObject());
            // A URL that starts with '/' or is absolute is kept as it is. A bare name is placed
            // under Site Pages of the web, so 'Home.aspx' in a web at /sites/hr becomes
            // '/sites/hr/SitePages/Home.aspx'.
            quickLaunch.Add(new NavigationNodeCreationInformation
            {
                Title = title,
                Url = linkUrl.StartsWith('/') || Uri.IsWellFormedUriString(linkUrl, UriKind.Absolute)
                    ? linkUrl
                    : $"{web.ServerRelativeUrl.TrimEnd('/')}/SitePages/{linkUrl}",
                AsLastNode = true
            });
            await context.ExecuteQueryRetryAsync(RetryCount);
        }

        public async Task<NavigationNodeCollection> GetNavigationSubmenuAsync(int nodeId)
        {
            var context = SiteContext;
            // The node and its children are loaded in one request. A node id that does not exist
            // fails with a not-found code and gives null.
            var node = context.Web.Navigation.GetNodeById(nodeId);
            var children = node.Children;
            context.Load(node, n => n.Id);
            context.Load(children);
            try
            {
                await context.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e) when (IsNotFound(e))
            {
                return null;
            }

            // A node without children also gives null, the same result as a missing node.
            return node.ServerObjectIsNull == true || children.Count == 0 ? null : children;
        }

        /// <summary>
        /// With a site id, the path is in that site's drive driveId; without one, in the user's own drive. The URL is
        /// relative to the Graph version, as batch requests want it.
        /// </summary>
        public string GetUrlForDriveItemByPath(string userId, string path, string driveId = null, string siteId = null)
        {
            // The path is used as given; backslashes are not turned into slashes here. With a site
            // id, driveId names the drive of that site.
            var url = siteId != null
                ? GraphClient.Sites[siteId].Drives[driveId].Root.ItemWithPath(path).RequestUrl
                : GraphClient.Users[userId].Drive.Root.ItemWithPath(path).RequestUrl;

            return UrlPathAfterVersion(url);
        }

        /// <summary>
        /// With a site id, under the parent in that site's drive; else under the parent in the user's drive; with no
        /// parent, by the file name from the user's drive root.
        /// </summary>
        public string GetUrlForDriveItemByParentId(string userId, string parentId, string filename, string driveId = null,
            string siteId = null)
        {
            // A site id takes precedence, even when parentId is null.
            if (siteId != null)
            {
                return UrlPathAfterVersion(GraphClient.Sites[siteId].Drives[driveId].Items[parentId].ItemWithPath(filename).RequestUrl);
            }

            if (parentId != null)
            {
                return UrlPathAfterVersion(GraphClient.Users[userId].Drive.Items[parentId].ItemWithPath(filename).RequestUrl);
            }

            return GetUrlForDriveItemByPath(userId, filename, driveId, siteId);
        }

        public Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests,
            CancellationToken cancellationToken)
        {
            // The Graph provider sends the batch. Requests can carry the relative URLs that the
            // two methods above return.
            return _graphProvider.BatchGet<TResponse>(batchRequests, cancellationToken);
        }

        /// <summary>
        /// Nothing to release: the contexts the provider opens are disposed where they are opened, and the SharePoint
        /// context and the Graph provider belong to the caller.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        private ClientContext CreateClientContext(string siteUrl)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
            // Every member that takes a site URL opens its context here, so a blank URL throws
            // ArgumentException before any request. The caller disposes the context.
            return _sharePointContext.CreateClientContext(siteUrl, false);
        }

        private static FileCollection TemplateFiles(Web web) =>
            web.GetCatalog((int)ListTemplateType.ListTemplateCatalog).RootFolder.Files;

        private static string TemplateFileName(string templateName) =>
            templateName.EndsWith(TemplateExtension, StringComparison.OrdinalIgnoreCase) ? templateName : templateName + TemplateExtension;

        /// <summary>
        /// Compares the CSOM server error code with the codes in NotFoundErrorCodes.
        /// </summary>
        private static bool IsNotFound(ServerException exception) => NotFoundErrorCodes.Contains(exception.ServerErrorCode);

        /// <summary>
        /// LastItemModifiedDate is marked as UTC, so the offset is zero whatever the machine's time
        /// zone. The template feature id is kept as a string.
        /// </summary>
        private static ListDefinition ToListDefinition(SPList list) => new()
        {
            Id = list.Id,
            Title = list.Title,
            Description = list.Description,
            ContentTypesEnabled = list.ContentTypesEnabled,
            Hidden = list.Hidden,
            Template = list.BaseType,
            TemplateType = list.BaseTemplate,
            TemplateFeatureId = list.TemplateFeatureId.ToString(),
            ShowInSiteNavigation = list.OnQuickLaunch,
            LastModifiedDateTime = new DateTimeOffset(DateTime.SpecifyKind(list.LastItemModifiedDate, DateTimeKind.Utc))
        };

        private static ListItemsRow ToListItemsRow(string siteUrl, SPListItem item)
        {
            // Columns holds every field value of the item, the same dictionary the CSOM item
            // returns. UniqueId and Modified are also read out of it.
            var fields = item.FieldValues;
            // Modified is parsed from its string form; a missing or unparsable value leaves
            // LastModifiedDateTime null.
            return new ListItemsRow
            {
                Id = item.Id,
                ItemUniqueId = fields.TryGetValue("UniqueId", out var uniqueId) ? uniqueId?.ToString() : null,
                SiteUrl = siteUrl,
                LastModifiedDateTime = fields.TryGetValue("Modified", out var modified) && DateTimeOffset.TryParse(modified?.ToString(), out var time) ? time : null,
                Columns = fields
            };
        }

        /// <summary>The nodes of a navigation collection, their children below them, one request per level.</summary>
        private static async Task<List<NavigationNodeMetadata>> GetNavigationNodesAsync(ClientContext context, NavigationNodeCollection nodes)
        {
            // The collection must already be loaded. An empty one ends the recursion without a
            // request.
            if (nodes.Count == 0)
            {
                return new List<NavigationNodeMetadata>();
            }

            foreach (var node in nodes)
            {
                // The children of all nodes at this level are loaded in one request.
                context.Load(node.Children);
            }

            await context.ExecuteQueryRetryAsync(RetryCount);

            var result = new List<NavigationNodeMetadata>();
            foreach (var node in nodes)
            {
                // Each node's children are walked by a call of their own, which sends one request
                // when any of those children has children of its own.
                result.Add(new NavigationNodeMetadata
                {
                    Id = node.Id,
                    Title = node.Title,
                    Url = node.Url,
                    IsExternal = node.IsExternal,
                    IsVisible = node.IsVisible,
                    Children = await GetNavigationNodesAsync(context, node.Children)
                });
            }

            return result;
        }

        /// <summary>Null when the list has no item with that id.</summary>
        private static async Task<SPListItem> GetListItemIfExistAsync(ClientContext context, SPList list, int itemId)
        {
            var item = list.GetItemById(itemId);
            context.Load(item, i => i.Id);
            try
            {
                // GetItemById with an unknown id fails on the server, and only the not-found codes
                // become null; other server errors propagate.
                await context.ExecuteQueryRetryAsync(RetryCount);
            }
            catch (ServerException e) when (IsNotFound(e))
            {
                return null;
            }

            return item.ServerObjectIsNull == true ? null : item;
        }

        /// <summary>
        /// The backed-up columns that can be written: no fields SharePoint sets itself, no OData annotations or hidden
        /// fields, and only plain values (lookups and other structured values are left out).
        /// </summary>
        private static IEnumerable<(string Name, object Value)> WritableColumns(Dictionary<string, object> columns)
        {
            // Null columns give nothing. Names containing '@' (annotations), names starting with
            // '_', and names in ReadOnlyFields are skipped.
            foreach (var (name, value) in columns ?? new Dictionary<string, object>())
            {
                if (string.IsNullOrEmpty(name) || name.Contains('@') || name.StartsWith('_') || ReadOnlyFields.Contains(name))
                {
                    continue;
                }

                // The JValue arm must come before JToken, because a JValue is a JToken too. A
                // JValue passes on as its underlying value, while any other token, such as an
                // object or array, is dropped. JsonElement strings, numbers, booleans and nulls
                // become plain values, and other element kinds are dropped. Values of any other
                // type pass unchanged.
                var plain = value switch
                {
                    JValue jValue => (true, jValue.Value),
                    JToken => (false, null),
                    JsonElement { ValueKind: JsonValueKind.String } element => (true, element.GetString()),
                    JsonElement { ValueKind: JsonValueKind.Number } element => (true, element.TryGetInt64(out var number) ? number : element.GetDouble()),
                    JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } element => (true, element.GetBoolean()),
                    JsonElement { ValueKind: JsonValueKind.Null } => (true, null),
                    JsonElement => (false, null),
                    _ => (true, value)
                };

                // Item1 says whether the value is kept. Item2 is the value to write, which may be
                // null and then clears the field.
                if (plain.Item1)
                {
                    yield return (name, plain.Item2);
                }
            }
        }

        /// <summary>Attaches the files that came with the item; with replace, attachments of the same name go first.</summary>
        private static async Task AddAttachmentsAsync(ClientContext context, SPList list, int itemId,
            List<AttachmentListItemFile> files, bool replace)
        {
            // Files without content or without a file name are ignored. When none are left, no
            // request is sent.
            var toAttach = files?.Where(f => f.ContentBytes != null && !string.IsNullOrEmpty(f.Attachment?.FileName)).ToList();
            if (toAttach is null || toAttach.Count == 0)
            {
                return;
            }

            var attachmentFiles = list.GetItemById(itemId).AttachmentFiles;
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Existing attachment names are read only when replacing, which costs one request;
            // otherwise the set stays empty.
            if (replace)
            {
                context.Load(attachmentFiles);
                await context.ExecuteQueryRetryAsync(RetryCount);
                present.UnionWith(attachmentFiles.Select(a => a.FileName));
            }

            foreach (var file in toAttach)
            {
                // An attachment of the same name, compared ignoring case, is deleted before the
                // new one is added, so 'a.pdf' is replaced by 'A.PDF'.
                if (present.Contains(file.Attachment.FileName))
                {
                    attachmentFiles.GetByFileName(file.Attachment.FileName).DeleteObject();
                }

                // The bytes are wrapped in a read-only stream. All deletes and adds go in the
                // final request, so one failing file fails the whole batch.
                attachmentFiles.Add(new AttachmentCreationInformation
                {
                    FileName = file.Attachment.FileName,
                    ContentStream = new MemoryStream(file.ContentBytes, writable: false)
                });
            }

            await context.ExecuteQueryRetryAsync(RetryCount);
        }

        private async Task RestoreNavigationNodesAsync(ClientContext context, NavigationNodeCollection collection,
            ICollection<NavigationNodeMetadata> nodes)
        {
            // Null or empty backed-up nodes leave the collection untouched and send nothing.
            if (nodes is null || nodes.Count == 0)
            {
                return;
            }

            // The target collection is loaded once, and every backed-up node is compared against
            // it.
            context.Load(collection);
            await context.ExecuteQueryRetryAsync(RetryCount);

            foreach (var node in nodes)
            {
                try
                {
                    // A node counts as present when both its title (ignoring case) and its URL (by
                    // SameUrl) match. A node with the same title but a different URL is added next
                    // to the existing one.
                    var target = collection.FirstOrDefault(n =>
                        string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase) && SameUrl(n.Url, node.Url));
                    if (target is null)
                    {
                        target = collection.Add(new NavigationNodeCreationInformation
                        {
                            Title = node.Title,
                            Url = node.Url,
                            IsExternal = node.IsExternal,
                            AsLastNode = true
                        });
                        // IsVisible is written with an update after the node is added. The node is
                        // loaded so that its Children can be used below.
                        target.IsVisible = node.IsVisible;
                        target.Update();
                        context.Load(target);
                        await context.ExecuteQueryRetryAsync(RetryCount);
                    }

                    // The error is cleared for nodes that were already there as well as for added
                    // ones.
                    _errorHandler?.ClearError(node.Url);

                    // Children go into the matched or the new node, so a node already on the site
                    // can still gain the children it lacks.
                    if (node.HasChildren)
                    {
                        await RestoreNavigationNodesAsync(context, target.Children, node.Children);
                    }
                }
                catch (ServerException e)
                {
                    // Logged under RestoreNavigationAsync's name. The children of a failed node
                    // are not restored, but its siblings still are.
                    Logger.WarningWithSource(e, "Can't restore navigation node {Title} ({Url})", nameof(SharePointProvider),
                        nameof(RestoreNavigationAsync), node.Title, node.Url);
                    _errorHandler?.SetError(node.Url, e);
                }
            }
        }

        /// <summary>Polls a tenant operation until it completes, at the given interval or the one the operation asks for.</summary>
        private static async Task WaitForOperationAsync(ClientContext adminContext, SpoOperation operation, TimeSpan? interval,
            CancellationToken token)
        {
            // The caller loaded IsComplete; each round reads it again.
            while (!operation.IsComplete)
            {
                // A caller interval of 30 seconds waits 30 seconds. With no interval, a
                // PollingInterval of 5000 waits 5 seconds. With neither, the wait is
                // DefaultPollingDelay.
                var delay = interval is { } given && given > TimeSpan.Zero
                    ? given
                    : operation.PollingInterval > 0 ? TimeSpan.FromMilliseconds(operation.PollingInterval) : DefaultPollingDelay;
                // Cancellation during the delay throws and stops the waiting; this code does not
                // cancel the tenant operation itself.
                await Task.Delay(delay, token);

                // RefreshLoad asks for the properties loaded before, IsComplete and
                // PollingInterval, again in the next request.
                operation.RefreshLoad();
                await adminContext.ExecuteQueryRetryAsync(RetryCount);
            }
        }

        /// <summary>Unified groups by the Graph id of their site, with whether the group has a team.</summary>
        private async Task<Dictionary<string, (Guid GroupId, bool IsTeam)>> GetGroupSitesAsync(CancellationToken token)
        {
            var groupSites = new Dictionary<string, (Guid GroupId, bool IsTeam)>(StringComparer.OrdinalIgnoreCase);
            // The filter keeps Unified groups, and the loop checks the type again. Only id,
            // groupTypes and resourceProvisioningOptions are requested.
            var page = await GraphClient.Groups.Request()
                .Filter("groupTypes/any(c:c eq 'Unified')")
                .Select("id,groupTypes,resourceProvisioningOptions")
                .GetAsync(token);
            while (page != null)
            {
                foreach (var group in page.CurrentPage.Where(g => g.GroupTypes?.Contains("Unified") == true))
                {
                    try
                    {
                        // One Graph request per group, so building the map costs as many requests
                        // as there are Unified groups in the tenant.
                        var site = await GetGroupSite(group.Id, token);
                        // Keyed by the site's Graph id, so ToSiteEntity can find it. A group whose
                        // id is not a Guid is left out.
                        if (site?.Id != null && Guid.TryParse(group.Id, out var groupId))
                        {
                            groupSites[site.Id] = (groupId, HasTeam(group));
                        }
                    }
                    catch (ServiceException e)
                    {
                        // A new group's site may not be provisioned yet.
                        Logger.WarningWithSource(e, "Can't get the site of group {GroupId}", nameof(SharePointProvider),
                            nameof(GetSitesAsync), group.Id);
                    }
                }

                page = page.NextPageRequest is null ? null : await page.NextPageRequest.GetAsync(token);
            }

            return groupSites;
        }

        private async Task AddSubSitesAsync(string parentId, Dictionary<string, SharePointSiteEntity> sites,
            Dictionary<string, (Guid GroupId, bool IsTeam)> groupSites, CancellationToken token)
        {
            // Depth first: each subsite's own subsites are walked before its next sibling.
            var page = await GraphClient.Sites[parentId].Sites.Request().GetAsync(token);
            while (page != null)
            {
                foreach (var site in page.CurrentPage)
                {
                    // Overwrites any entry for the site, so the parent id set here replaces a
                    // top-level entry without one.
                    sites[site.Id] = ToSiteEntity(site, parentId, groupSites);
                    await AddSubSitesAsync(site.Id, sites, groupSites, token);
                }

                page = page.NextPageRequest is null ? null : await page.NextPageRequest.GetAsync(token);
            }
        }

        private static SharePointSiteEntity ToSiteEntity(GraphSite site, string parentId,
            Dictionary<string, (Guid GroupId, bool IsTeam)> groupSites)
        {
            // Sites missing from the group map get a null GroupId and IsTeamSite false.
            var isGroupSite = groupSites.TryGetValue(site.Id, out var group);
            return new SharePointSiteEntity
            {
                WebUrl = site.WebUrl,
                DisplayName = FirstNonEmpty(site.DisplayName, site.Name, site.WebUrl),
                Description = site.Description,
                ExternalSourceId = site.Id,
                ExternalParentSourceId = parentId,
                GroupId = isGroupSite ? group.GroupId : null,
                IsTeamSite = isGroupSite && group.IsTeam
            };
        }

        /// <summary>
        /// Personal sites are recognised only by '/personal/' in their URL. A site without a URL
        /// does not count as personal.
        /// </summary>
        private static bool IsPersonalSite(GraphSite site) =>
            site.WebUrl?.Contains("/personal/", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>Whether resourceProvisioningOptions (not in the v1.0 model, so in AdditionalData) holds "Team".</summary>
        private static bool HasTeam(Microsoft.Graph.Group group)
        {
            // No additional data, or no such key, means there is no team.
            if (group.AdditionalData is null || !group.AdditionalData.TryGetValue("resourceProvisioningOptions", out var options))
            {
                return false;
            }

            // The value may be a JsonElement array or an enumerable of objects. 'Team' must match
            // exactly, including case.
            return options switch
            {
                JsonElement { ValueKind: JsonValueKind.Array } element =>
                    element.EnumerateArray().Any(o => o.ValueKind == JsonValueKind.String && o.GetString() == "Team"),
                IEnumerable<object> values => values.Any(o => o?.ToString() == "Team"),
                _ => false
            };
        }

        /// <summary>
        /// Null on either side gives false. Otherwise both URLs are unescaped and their trailing
        /// slash dropped, so 'a%20b/' equals 'A b' whatever the case.
        /// </summary>
        private static bool SameUrl(string first, string second) =>
            first != null && second != null &&
            string.Equals(Uri.UnescapeDataString(first).TrimEnd('/'), Uri.UnescapeDataString(second).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null when every value is null or whitespace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        private static async Task<byte[]> ReadAllBytesAsync(Stream stream, CancellationToken token)
        {
            // A null stream gives an empty array.
            if (stream is null)
            {
                return Array.Empty<byte>();
            }

            // The stream is disposed after it is read, so callers cannot read it again.
            await using (stream)
            {
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, token);
                return buffer.ToArray();
            }
        }

        /// <summary>Batch requests want paths relative to the Graph version, e.g. "/v1.0/users/x/drive" becomes "/users/x/drive".</summary>
        private string UrlPathAfterVersion(string url)
        {
            // The version is the last segment of the client's base URL; a base URL ending in
            // '/v1.0' gives 'v1.0'.
            var apiVersion = new Uri(GraphClient.BaseUrl).Segments.LastOrDefault()
                             ?? throw new ArgumentException("Can't find graph version");

            var pathAndQuery = new Uri(url).PathAndQuery;
            var index = pathAndQuery.IndexOf(apiVersion, StringComparison.Ordinal);
            // For '/v1.0/users/x/drive', the version is found at index 1, so the result is the
            // text after it, '/users/x/drive'. When the version is not found, the whole path and
            // query is returned.
            return index > 0 ? pathAndQuery.Substring(index + apiVersion.Length) : pathAndQuery;
        }
    }
}
