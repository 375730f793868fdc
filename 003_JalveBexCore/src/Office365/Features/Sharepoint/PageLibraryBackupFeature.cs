/*
 * Backs up a SharePoint site's SitePages library to the backup service. BackupPagesAsync prepares
 * the page-library container. It then reads every list item through the shared ClientContext,
 * turns each item into a SitePage and compares the pages with those already stored under the
 * container. Stored pages missing from the site are deleted from the service. New pages, and pages
 * whose modification time differs from the stored one, pass through a batch pipeline that
 * registers metadata, stages the content through the IStageProvider and confirms the staged
 * versions. The catch blocks on the backup path rethrow exceptions for which
 * TaskStateHandler.ShouldInterruptTask returns true and log the rest, usually turning them into
 * failed page results.
 */
using System.Text;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.SharePoint.Client;
using Serilog;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using File = Microsoft.SharePoint.Client.File;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
	/// <summary>
	/// Backs up one site's SitePages library. Each run reads every page, removes backup objects
	/// whose pages are gone, then sends new or changed pages in batches through four steps:
	/// register metadata, stage and confirm.
	/// </summary>
	public sealed class PageLibraryBackupFeature : IAsyncDisposable
	{
		private const string ParentUniqueId = "ParentUniqueId";
		/// <summary>
		/// Supplies the logger, progress counters, error handler and container lookups used
		/// throughout the class.
		/// </summary>
		private readonly FeatureHelper _featureHelper;
		private readonly IPublicCloudRestService _selridorRestService;
		private readonly SharePointContext _sharePointContext;

		public PageLibraryBackupFeature(SharePointContext sharePointContext, IPublicCloudRestService selridorRestService, IStageProvider stageProvider, FeatureHelper featureHelper)
		{
			_featureHelper = featureHelper;
			_selridorRestService = selridorRestService;
			_sharePointContext = sharePointContext;
			StageProvider = stageProvider;
		}

		/// <summary>
		/// Stages page content and names the staged file; it is used only by SaveFilesToFileSystem.
		/// </summary>
		private IStageProvider StageProvider { get; }

		/// <summary>
		/// Holds nothing that needs releasing, so it returns an already completed ValueTask.
		/// </summary>
		public ValueTask DisposeAsync()
		{
			return default;
		}

		/// <summary>
		/// Handles one site: it gets the page-library container from the restored site container,
		/// clears the container's deleted flag when set, then backs up the library. The list of
		/// page results is discarded here, and non-interrupting failures are only logged, so the
		/// method returns normally.
		/// </summary>
		internal async Task BackupPagesAsync(Microsoft.Graph.Site site, ISharePointCloudTask taskDetails, ProtectedObjectDetails restoredSharePointContainer)
		{
			try
			{
				var restoredContainer = await _featureHelper.RestoreContainerAsync(taskDetails, restoredSharePointContainer, "pagelibrary", ProtectedObjectType.SHAREPOINT_PAGE_DIRECTORY);

				// When the service reports the container as deleted, it is patched back to Deleted
				// = false, and the patched details replace the old ones for all later calls.
				if (restoredContainer.Deleted)
				{
					var patchRequest = new ProtectedObjectsPatchRequest { Deleted = false, ExternalSourceId = restoredContainer.ExternalSourceId };

					restoredContainer = await _featureHelper.UpdateContainerAsync(taskDetails, restoredContainer.Guid, patchRequest, restoredContainer.Path);
				}

				await BackupSitePagesLibraryAsync(restoredContainer, site, taskDetails);
			}
			catch (Exception ex)
			{
				if (TaskStateHandler.ShouldInterruptTask(ex))
				{
					throw;
				}

				_featureHelper.Logger.Error(ex, nameof(BackupPagesAsync));
			}
		}

		/// <summary>
		/// Decides what happens to each page. Example: the site has pages A and B, and the stored
		/// pages are B and C. C is removed, A is queued as Add, and B is queued as Update only if
		/// its modification time differs from the stored one.
		/// </summary>
		private async Task<IEnumerable<ResultBackupPage>> BackupSitePagesLibraryAsync(ProtectedObjectDetails restoredContainer, Microsoft.Graph.Site site, ISharePointCloudTask taskDetails)
		{
			var workingPagesItems = await GetSitePagesLibraryAsync(site.WebUrl, taskDetails.CancellationSource.Token);
			// Placeholders built for items that are neither wiki pages nor files carry the
			// Undefined layout and are dropped here.
			var cloudPageSource = workingPagesItems
				.Where(s => s.PageLayoutType != "Undefined")
				.ToList();

			List<ProtectedObjectDetails> protectedPageItems;

			// With ForceFullBackup the stored list stays empty, so nothing is removed and every
			// site page is queued as Add.
			if (!taskDetails.Options.ForceFullBackup)
			{
				protectedPageItems = await _featureHelper.GetSynchronizedContainersAsync(restoredContainer, ProtectedObjectType.SHAREPOINT_PAGE_FILE, token: taskDetails.CancellationSource.Token)
					.Where(c => !c.Deleted)
					.ToListAsync();
			}
			else
			{
				protectedPageItems = new List<ProtectedObjectDetails>();
			}

			// Both id sets ignore case, so ids that differ only in letter case count as the same
			// page here.
			var protectedPageItemIds = new HashSet<string>(protectedPageItems.Select(s => s.ExternalSourceId), StringComparer.OrdinalIgnoreCase);
			var cloudPageSourceIds = new HashSet<string>(cloudPageSource.Select(s => s.ExternalSourceId), StringComparer.OrdinalIgnoreCase);

			// Stored pages whose id no longer appears on the site are removed one at a time. Each
			// adds one to the total, and adds one to the successful count only when removal
			// succeeds.
			await protectedPageItems
				.Where(pod => !cloudPageSourceIds.Contains(pod.ExternalSourceId))
				.ToAsyncEnumerable()
				.SelectAwait(async protectedPageItem =>
				{
					_featureHelper.SetProgress(taskDetails, totalObjects: 1);
					if (!await RemovePageItemAsync(taskDetails, container: protectedPageItem))
					{
						_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status failed", ProtectedObjectType.SHAREPOINT_PAGE_FILE, protectedPageItem?.ExternalSourceId ?? "", Office365ChangeType.Delete);
						return null;
					}

					_featureHelper.SetProgress(taskDetails,
						diagnosticsCounter: new Counter(successfulObjects: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", ProtectedObjectType.SHAREPOINT_PAGE_FILE, protectedPageItem?.ExternalSourceId ?? "", Office365ChangeType.Delete);

					return protectedPageItem;
				})
				.Where(item => item != null)
				.ToListAsync();

			// Pages with no stored counterpart are queued as Add.
			var ingnorePageItems = cloudPageSource
				.Where(page => !protectedPageItemIds.Contains(page.ExternalSourceId))
				.Select(item => new DetailsBackupPage(item, ChangeType.Add))
				.ToList();

			// A page is queued as Update when its modification time, in Unix milliseconds, differs
			// from LastVersion.LastWriteDate; for example, stored 1000 and current 1500 gives
			// Update. The id match here uses case-sensitive ==, unlike the sets above. A DateTime
			// of unspecified Kind is read as local time, and pages without a modification time
			// never match.
			var updatePageItems = cloudPageSource
				.Where(page => protectedPageItems.Any(protectedPageItem =>
				{
					if (page.ExternalSourceId == protectedPageItem.ExternalSourceId)
					{
						if (page.LastModifiedDateTime.HasValue)
						{
							return new DateTimeOffset(page.LastModifiedDateTime.Value).ToUnixTimeMilliseconds() != protectedPageItem.LastVersion.LastWriteDate;
						}
					}

					return false;
				}))
				.Select(item => new DetailsBackupPage(item, ChangeType.Update))
				.ToList();

			// Home-layout pages with no canvas content are always queued as Update, changed or
			// not, so such a page can also sit in one of the lists above.
			var expirePageItems = cloudPageSource
				.Where(page => "Home".Equals(page.PageLayoutType) && page.CanvasContent1 == null)
				.Select(item => new DetailsBackupPage(item, ChangeType.Update)).ToList();

			// A page can appear more than once in this list; SendMetadataFiles keeps one entry per
			// id.
			var details = ingnorePageItems.Concat(updatePageItems).Concat(expirePageItems).ToList();
			var result = await BackupPageItemsAsync(details, taskDetails, restoredContainer).ToListAsync();

			return result;
		}

		/// <summary>
		/// Nothing runs until the returned sequence is enumerated, and the last batch may hold
		/// fewer than 25 pages.
		/// </summary>
		public IAsyncEnumerable<ResultBackupPage> BackupPageItemsAsync(IEnumerable<DetailsBackupPage> sourcePageItems, ISharePointCloudTask taskDetails, ProtectedObjectDetails container)
		{
			// Pages move through the pipeline in batches of 25. Each batch finishes its delete,
			// metadata, stage and confirm steps before the next batch starts.
			return sourcePageItems
				.Buffer(25)
				.ToAsyncEnumerable()
				.SelectMany(backupPages => ExecutePageFileOnFileSystem(backupPages.ToList(), taskDetails, container));
		}

		/// <summary>
		/// Processes one batch. DeleteObject items are removed first and yielded as each finishes.
		/// Items whose action is neither NoChange nor DeleteObject then pass through metadata,
		/// staging and confirmation, and their results are yielded only after the whole batch is
		/// confirmed. NoChange items yield nothing.
		/// </summary>
		private async IAsyncEnumerable<ResultBackupPage> ExecutePageFileOnFileSystem(IReadOnlyCollection<DetailsBackupPage> executePageItems, ISharePointCloudTask taskDetails, ProtectedObjectDetails container)
		{
			#region Delete files

			var needDelete = executePageItems
				.Where(backupPage => backupPage.Action != ChangeType.NoChange && backupPage.Action != ChangeType.DeleteObject)
				.ToList();

			var deletePageItems = executePageItems.Where(w => w.Action == ChangeType.DeleteObject)
				.ToAsyncEnumerable()
				.SelectAwait(async deleteItem => await DeletePageItemAsync(taskDetails, deleteItem));

			// Each delete result counts once in the total, and also as successful when BackedUp is
			// true; failed deletes are yielded without a log entry.
			await foreach (var result in deletePageItems)
			{
				_featureHelper.SetProgress(taskDetails, totalObjects: 1);
				if (result.BackedUp)
				{
					_featureHelper.SetProgress(taskDetails,
						diagnosticsCounter: new Counter(successfulObjects: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", ProtectedObjectType.SHAREPOINT_PAGE_FILE, result.Page.ExternalSourceId, ChangeType.DeleteObject);
				}

				yield return result;
			}

			#endregion

			#region Save files on file system

			// The order matters. Each page must first get a metadata response, which supplies
			// ProtectedObjectGuid and its version. Staging uses that response, and confirmation
			// uses the staged result.
			var details = await SendMetadataFiles(taskDetails, needDelete, container);

			// Pages are staged one after another, and a page that fails still yields a
			// StageBackupPage with BackedUp false.
			var stagesPageItems = await details.ToAsyncEnumerable()
				.SelectAwait(async files => await SaveFilesToFileSystem(files, taskDetails))
				.ToListAsync();

			var confirmedPageItems = await SendConfirmationSavedFiles(taskDetails, stagesPageItems);

			foreach (var result in confirmedPageItems)
			{
				// Every confirmed result counts in the total, whether it succeeded or failed.
				_featureHelper.SetProgress(taskDetails, totalObjects: 1);
				if (result.BackedUp)
				{
					_featureHelper.SetProgress(taskDetails,
						diagnosticsCounter: new Counter(successfulObjects: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed",
						ProtectedObjectType.SHAREPOINT_PAGE_FILE,
						result.Page.ExternalSourceId,
						ChangeType.Add);
				}
				else
				{

					// A page that is not backed up counts only in the fourth Counter argument.
					_featureHelper.SetProgress(taskDetails, diagnosticsCounter: new Counter(null, null, null, 1));
				}

				yield return result;
			}

			#endregion
		}

		/// <summary>
		/// Asks the service to confirm staged versions; the service answers with the version guids
		/// it could not find. Example: staged pages with version guids v1 and v2, and a reply of
		/// [v2]: v1 is reported as backed up and v2 is not.
		/// </summary>
		private async Task<List<ResultBackupPage>> SendConfirmationSavedFiles(ISharePointCloudTask taskDetails, IReadOnlyCollection<StageBackupPage> resultSavedPages)
		{
			try
			{

				// Pages with a version are reported to the service for confirmation, staged or
				// not. Pages without one go straight into the result unconfirmed.
				var resultSavedPageItemsToConfirmation = resultSavedPages.Where(backupPage => !string.IsNullOrEmpty(backupPage.VersionGuid)).ToList();

				var notFound = resultSavedPageItemsToConfirmation.Count == 0
					? new List<string>()
					: await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(
						resultSavedPageItemsToConfirmation.Select(c => c.ToConfirmationSaveFileRequest()).ToList(), taskDetails.CancellationSource.Token);

				// The result keeps the input's order and count, and a page already marked as not
				// backed up stays that way.
				return resultSavedPages
					.Select(s => new ResultBackupPage(s.Page, s.Action, s.BackedUp && !notFound.Contains(s.VersionGuid), s.Size, s.Skipped))
					.ToList();
			}
			catch (Exception exception)
			{
				if (TaskStateHandler.ShouldInterruptTask(exception))
				{
					throw;
				}

				_featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SendConfirmationSavedFiles));

				// If confirmation fails, every page is reported as not backed up, and each result
				// is built without the Skipped value.
				return resultSavedPages.Select(s => new ResultBackupPage(s.Page, s.Action, false, s.Size)).ToList();
			}
		}

		/// <summary>
		/// Produces a DetailsBackupPageItem carrying a FileMetadataResponse for each page. Pages
		/// that cannot be registered get a response with IsValid false, which SaveFilesToFileSystem
		/// treats as a failure.
		/// </summary>
		private async Task<List<DetailsBackupPageItem>> SendMetadataFiles(ISharePointCloudTask taskDetails, IReadOnlyCollection<DetailsBackupPage> decoratedPageItems, ProtectedObjectDetails container)
		{
			try
			{
				// Pages are grouped by exact, case-sensitive id, and the newest by
				// LastModifiedDateTime is kept. Pages with no time sort last, and when times are
				// equal the stable sort keeps the first in input order, so an Add ahead of an
				// Update for the same page wins.
				var duplicateItems = decoratedPageItems
					.GroupBy(g => g.Page.ExternalSourceId)
					.Select(s =>
					{
						var items = s.OrderByDescending(o => o.Page.LastModifiedDateTime).ToArray();
						return new { Item = items[0], Duplicates = items[1..] };
					})
					.ToList();

				var results = duplicateItems.SelectMany(s => s.Duplicates)
					.Select(s =>
					{
						_featureHelper.Logger.Warning("Skip send metadata for duplicate {item}", s.Page.ExternalSourceId);
						return new DetailsBackupPageItem(s.Page, s.Action, null, NotValid(s.Page.ExternalSourceId));
					}).ToList();

				var filtered = duplicateItems.Select(s => s.Item).ToList();
				var dictionary = filtered.ToDictionary(d => d.Page.ExternalSourceId);

				// Pages without a modification time cannot supply the required timestamp, so they
				// are marked not valid and never sent.
				results.AddRange(dictionary.Values
					.Where(item => !item.Page.LastModifiedDateTime.HasValue)
					.Select(item => new DetailsBackupPageItem(item.Page, item.Action, null, NotValid(item.Page.ExternalSourceId))));

				// Each request carries the page id, file name, container guid, modification time
				// in Unix milliseconds and the page's PageMetadata.
				var request = dictionary.Values
					.Where(item => item.Page.LastModifiedDateTime.HasValue)
					.Select(item => new FileMetadataRequest(
						item.Page.ExternalSourceId,
						item.Page.FileName,
						container.Guid,
						ProtectedObjectType.SHAREPOINT_PAGE_FILE,
						string.Empty,
						new DateTimeOffset(item.Page.LastModifiedDateTime.Value).ToUnixTimeMilliseconds(),
						metadata: CreateMetadata(item.Page)))
					.ToList();

				// Responses are matched back by id through the case-sensitive dictionary. An id
				// that is not in it makes the indexer throw, and the catch then marks the whole
				// batch not valid. A sent page gets an entry only when a response with its id
				// arrives.
				await foreach (var item in _selridorRestService.SendMetadataFilesAsync(request, taskDetails.CancellationSource.Token))
				{
					var file = dictionary[item.ExternalSourceId];
					results.Add(new DetailsBackupPageItem(file.Page, file.Action, null, item));
				}

				return results;
			}
			catch (Exception ex)
			{
				if (TaskStateHandler.ShouldInterruptTask(ex))
				{
					throw;
				}

				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SendMetadataFiles));

				// On failure, results collected so far are dropped, and every input page,
				// duplicates included, is returned as not valid.
				return decoratedPageItems
					.Select(s => new DetailsBackupPageItem(s.Page, s.Action, null, NotValid(s.Page.ExternalSourceId)))
					.ToList();
			}

			// Builds the failure response: not valid and with empty guids, so staging refuses the
			// page and confirmation leaves it out.
			static FileMetadataResponse NotValid(string externalSourceId) => new()
			{
				IsValid = false,
				ExternalSourceId = externalSourceId,
				ProtectedObjectGuid = string.Empty,
				ProtectedObjectVersionGuid = string.Empty
			};
		}

		/// <summary>
		/// Writes one page's content to the stage and reports the result. Only a valid metadata
		/// response leads to staging, and the returned StageBackupPage carries the guids and stage
		/// file name that confirmation needs.
		/// </summary>
		private async Task<StageBackupPage> SaveFilesToFileSystem(DetailsBackupPageItem decoratedPageItem, ISharePointCloudTask taskDetails)
		{
			var metadata = decoratedPageItem.MetadataResponse;
			try
			{
				if (metadata == null ||
					!metadata.IsValid)
				{
					return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, null, null, null, 0);
				}

				// Pages with neither wiki nor canvas content are only logged here; they are still
				// staged as empty files.
				if (string.IsNullOrEmpty(decoratedPageItem.Page.WikiField) && string.IsNullOrEmpty(decoratedPageItem.Page.CanvasContent1))
				{
					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status content_empty",
						ProtectedObjectType.SHAREPOINT_PAGE_FILE,
						decoratedPageItem.Page.ExternalSourceId,
						Office365ChangeType.None);
				}

				byte[] pageStream;
				// Wiki pages keep their body in WikiField, while site pages and any other type use
				// CanvasContent1; null content becomes zero bytes.
				switch (decoratedPageItem.Page?.PageType)
				{
					case "Site Page":
						pageStream = Encoding.UTF8.GetBytes(decoratedPageItem.Page.CanvasContent1 ?? "");
						break;
					case "Wiki Page":
						pageStream = Encoding.UTF8.GetBytes(decoratedPageItem.Page.WikiField ?? "");
						break;
					default:
						pageStream = Encoding.UTF8.GetBytes(decoratedPageItem.Page.CanvasContent1 ?? "");
						break;
				}

				// Zero-length content is staged from Stream.Null, whose Length is 0, so progress
				// then adds 0 bytes.
				Stream fileStream = pageStream.Length == 0 ? Stream.Null : new MemoryStream(pageStream);
				await using (fileStream)
				{
					decoratedPageItem.Page.FileSize = pageStream.Length;
					await StageProvider.SaveAsync(fileStream, metadata, taskDetails.CancellationSource.Token);
					_featureHelper.SetProgress(taskDetails, fileStream.Length);
				}

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, true, metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid,
					StageProvider.GetStageFilename(metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid), pageStream.Length);
			}
			catch (InvalidFileSizeException)
			{
				// A size mismatch is logged and the page is returned as not staged but still with
				// its guids, so confirmation still sends its version.
				_featureHelper.Logger.Error("Files size don't match. File details: Name={FileName}.aspx, Guid={Guid}, Id={ExternalSourceId}",
					decoratedPageItem.Page.FileName,
					metadata?.ProtectedObjectGuid,
					decoratedPageItem.Page.ExternalSourceId);

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, metadata?.ProtectedObjectGuid, metadata?.ProtectedObjectVersionGuid, null, 0);
			}
			catch (DeviceOutOfSpaceException)
			{
				// Running out of space is rethrown without the interrupt check, so it leaves the
				// batch pipeline whatever ShouldInterruptTask would say.
				throw;
			}
			catch (Exception ex)
			{
				if (TaskStateHandler.ShouldInterruptTask(ex))
				{
					throw;
				}

				// Other failures are recorded against the page's UniqueId before they are logged.
				_featureHelper.ErrorHandler.SetError(decoratedPageItem.Page.UniqueId.ToString(), ex);
				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SaveFilesToFileSystem));

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, metadata?.ProtectedObjectGuid, metadata?.ProtectedObjectVersionGuid, null, 0);
			}
		}

		/// <summary>
		/// Removes the stored object through the page's own id. RemovePageItemAsync already reports
		/// non-interrupting service failures as false, and the result size is always 0.
		/// </summary>
		private async Task<ResultBackupPage> DeletePageItemAsync(ISharePointCloudTask taskDetails, DetailsBackupPage detailsBackupPage)
		{
			try
			{
				var removePageItemAsync = await RemovePageItemAsync(taskDetails, null, detailsBackupPage.Page);
				return new ResultBackupPage(detailsBackupPage.Page, detailsBackupPage.Action, removePageItemAsync, 0);
			}
			catch (Exception ex)
			{
				if (TaskStateHandler.ShouldInterruptTask(ex))
				{
					throw;
				}

				_featureHelper.ErrorHandler.SetError(detailsBackupPage.Page.UniqueId.ToString(), ex);
				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(DeletePageItemAsync));


				return new ResultBackupPage(detailsBackupPage.Page, detailsBackupPage.Action, false, 0);
			}
		}

		/// <summary>
		/// Deletes the stored object by external id, taking the id from the container when one is
		/// given and otherwise from the page. Returns true when the call completes, and false after
		/// a logged warning for failures that do not interrupt the task.
		/// </summary>
		private async Task<bool> RemovePageItemAsync(ISharePointCloudTask taskDetails, ProtectedObjectDetails container, SitePage item = null)
		{
			var externalSourceId = container?.ExternalSourceId ?? item?.ExternalSourceId;

			try
			{
				await _selridorRestService.DeleteProtectedObjectByExternalIdAsync(externalSourceId, taskDetails.CancellationSource.Token);
				return true;
			}
			catch (Exception ex)
			{
				if (TaskStateHandler.ShouldInterruptTask(ex))
				{
					throw;
				}

				_featureHelper.Logger.Warning(ex, "Can't delete object with externalId '{id}'", externalSourceId);
				return false;
			}
		}

		/// <summary>
		/// Copies the page fields the service stores as metadata; UniqueId takes the page's
		/// ExternalSourceId.
		/// </summary>
		private static PageMetadata CreateMetadata(SitePage page)
		{
			return new PageMetadata
			{
				Title = page.Title,
				Url = page.Url,
				PageLayoutType = page.PageLayoutType,
				BannerImageUrl = page.BannerImageUrl,
				ContentTypeId = page.ContentTypeId,
				UniqueId = page.ExternalSourceId,
				Version = page.Version,
				ClientSideApplicationId = page.ClientSideApplicationId
			};
		}

		/// <summary>
		/// Reads every item of the site's SitePages library, turns each into a SitePage and drops
		/// repeated ids. Load calls only queue work, and nothing reaches the server until
		/// ExecuteQueryAsync.
		/// </summary>
		private async Task<List<SitePage>> GetSitePagesLibraryAsync(string siteUrl, CancellationToken token = default)
		{
			var context = _sharePointContext.ClientContext;

			// The library is addressed as the site URL plus /SitePages, and all its items are
			// requested in one query.
			ListItemCollection items = context.Web.GetList($"{siteUrl}/SitePages").GetItems(CamlQuery.CreateAllItemsQuery());

			context.Load(items);
			await context.ExecuteQueryAsync();

			// The content type, file and versions of each item, and its display name, are loaded
			// in one more query.
			foreach (var listItem in items)
			{
				context.Load(listItem, i => i.DisplayName);
				context.Load(listItem.ContentType);
				context.Load(listItem.File);
				context.Load(listItem.Versions);
			}

			await context.ExecuteQueryAsync();

			var uniqueHashSet = new HashSet<string>();
			var pageInfoItems = await items.ToAsyncEnumerable()
				.SelectAwait(async listItem =>
				{
					// Wiki pages are built from the data already loaded. Items with a
					// PageLayoutType value, or with an existing file, become site pages at the
					// cost of one more query each. Anything else becomes an Undefined placeholder.
					if (listItem.ContentType.Name == "Wiki Page")
					{
						return CreateWikiPage(listItem);
					}

					if (listItem["PageLayoutType"]?.ToString() != null)
					{
						return await CreateSitePageAsync(context, listItem);
					}

					if (listItem.File.ServerObjectIsNull == false && listItem.File.Exists)
					{
						return await CreateSitePageAsync(context, listItem);
					}

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", ProtectedObjectType.SHAREPOINT_PAGE_FILE, listItem["UniqueId"]?.ToString() ?? "", Office365ChangeType.Ignore);
					return new SitePage { PageLayoutType = "Undefined" };
				})
				.Where(w =>
				{
					// Items whose id string is empty always pass. Any other id passes only the
					// first time it is seen, and later repeats are logged and dropped.
					var uniqueId = w.UniqueId.ToString();
					if (string.IsNullOrEmpty(uniqueId))
					{
						return true;
					}

					if (uniqueHashSet.Add(uniqueId))
					{
						return true;
					}

					_featureHelper.Logger.WarningWithSource("SharePoint returned object more than once: {id}", nameof(PageLibraryBackupFeature), nameof(GetSitePagesLibraryAsync), uniqueId);
					return false;
				}).ToListAsync(token);

			return pageInfoItems;
		}

		/// <summary>
		/// Builds a site page from field values and the current version's label. Guid.Parse throws
		/// when the UniqueId field is missing or malformed, and that exception leaves
		/// GetSitePagesLibraryAsync.
		/// </summary>
		private static async Task<SitePage> CreateSitePageAsync(ClientContext context, ListItem listItem)
		{
			var pageLayoutType = listItem["PageLayoutType"]?.ToString();
			var listItemVersion = listItem.Versions.FirstOrDefault(v => v.IsCurrentVersion);
			var uniqueId = Guid.Parse(listItem["UniqueId"]?.ToString());

			var page = new SitePage
			{
				Title = listItem["Title"]?.ToString(),
				PageType = listItem.ContentType.Name,
				PageLayoutType = pageLayoutType,
				Version = listItemVersion?.VersionLabel,
				ContentTypeId = listItem.ContentType.Id.StringValue,
				UniqueId = uniqueId,
				ClientSideApplicationId = listItem["ClientSideApplicationId"]?.ToString()
			};

			// ServerObjectIsNull is true or unknown when no file is loaded. The page then has no
			// URL, file name, modification time or canvas content, so it never counts as Update
			// and SendMetadataFiles marks it not valid.
			if (listItem.File.ServerObjectIsNull != false)
			{
				return page;
			}

			page.Url = listItem.File.ServerRelativeUrl;
			page.FileName = listItem.File.Name;
			page.LastModifiedDateTime = listItem.File.TimeLastModified;
			// Canvas content takes a separate server query for each page.
			page.CanvasContent1 = await GetFileCanvasContentAsync(context, listItem.File.ServerRelativeUrl);

			return page;
		}

		/// <summary>
		/// Builds a wiki page from loaded data with no extra query. PageLayoutType takes the
		/// content type name, so the page passes the Undefined filter, and the id comes from the
		/// file rather than from a field.
		/// </summary>
		private static SitePage CreateWikiPage(ListItem listItem)
		{
			var listItemVersion = listItem.Versions.FirstOrDefault(v => v.IsCurrentVersion);

			var page = new SitePage
			{
				PageLayoutType = listItem.ContentType.Name,
				PageType = listItem.ContentType.Name,
				Title = listItem.DisplayName,
				Version = listItemVersion?.VersionLabel,
				UniqueId = listItem.File.UniqueId,
				ContentTypeId = listItem.ContentType.Id.StringValue,
				Url = listItem.File.ServerRelativeUrl,
				FileName = listItem.File.Name,
				LastModifiedDateTime = listItem.File.TimeLastModified,
				WikiField = listItem["WikiField"]?.ToString()
			};

			return page;
		}

		/// <summary>
		/// Loads the file's list item fields in one query and returns the CanvasContent1 value
		/// passed through ToValidCanvasString.
		/// </summary>
		private static async Task<string> GetFileCanvasContentAsync(ClientContext context, string serverRelativeUrl)
		{
			File file = context.Web.GetFileByServerRelativeUrl(serverRelativeUrl);

			// The Web is queued for loading only while it is still unknown whether it exists on
			// the server.
			if (context.Web.ServerObjectIsNull == null)
			{
				context.Load(context.Web);
			}

			context.Load(file);
			context.Load(file.ListItemAllFields);

			await context.ExecuteQueryAsync();

			return (file.ListItemAllFields["CanvasContent1"]?.ToString()).ToValidCanvasString();
		}

		/// <summary>
		/// Downloads a file into a new MemoryStream. The binary stream has content only after
		/// ExecuteQueryAsync, and after the copy the Position sits at the end, so a reader must
		/// rewind the stream. Any failure is logged and the stream is returned as filled so far,
		/// which may be empty.
		/// </summary>
		public async Task<System.IO.MemoryStream> GetFileByServerRelativeUrlAsync(string siteUrl, string serverRelativeUrl)
		{
			var ms = new MemoryStream();

			try
			{
				ClientContext context = _sharePointContext.ClientContext;
				File file = context.Web.GetFileByServerRelativeUrl(serverRelativeUrl);
				ClientResult<Stream> stream = file.OpenBinaryStream();

				context.Load(file);
				context.Load(file.ListItemAllFields);

				await context.ExecuteQueryAsync();

				if (stream.Value != null)
				{
					await stream.Value.CopyToAsync(ms);
				}

				return ms;
			}
			catch (Exception ex)
			{
				_featureHelper.Logger.Error(ex, "{name}: {serverRelativeUrl}", nameof(GetFileByServerRelativeUrlAsync), serverRelativeUrl);
			}

			return ms;
		}
	}
}
