using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.SharePoint.Client;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Diagnostics;
using File = Microsoft.SharePoint.Client.File;

namespace JalveBex.Core.Office365.Features.SharePoint
{
	/// <summary>
	/// Backs up one site's SitePages library. Each run reads every page, removes backup objects
	/// whose pages are gone, then sends new or changed pages in batches through four steps:
	/// register metadata, stage, store and confirm.
	/// </summary>
	public sealed class PageLibraryBackupFeature : IAsyncDisposable
	{
		private const string ParentUniqueId = "ParentUniqueId";
		private readonly FeatureHelper _featureHelper;
		private readonly IPublicSelridorRestService _selridorRestService;
		private readonly ISharePointProvider _sharePointProvider;

		public PageLibraryBackupFeature(IPublicSelridorRestService selridorRestService, ISharePointProvider sharePointProvider, IStageProvider stageProvider, IStorageProvider storageProvider, FeatureHelper featureHelper)
		{
			_featureHelper = featureHelper;
			_selridorRestService = selridorRestService;
			_sharePointProvider = sharePointProvider;
			StageProvider = stageProvider;
			StorageProvider = storageProvider;
		}

		private IStageProvider StageProvider { get; }
		private IStorageProvider StorageProvider { get; }

		public ValueTask DisposeAsync()
		{
			return default;
		}

		internal async Task BackupPagesAsync(Microsoft.Graph.Site site, SharePointTaskDetails taskDetails, ProtectedObjectDetails restoredSharePointContainer)
		{
			try
			{
				var restoredContainer = await _featureHelper.RestoreContainerAsync(taskDetails, restoredSharePointContainer, "pagelibrary", FileType.SHAREPOINT_PAGE_DIRECTORY);

				if (restoredContainer.Deleted)
				{
					var patchRequest = new ProtectedObjectsPatchRequest { Deleted = false, ExternalSourceId = restoredContainer.ExternalSourceId };

					restoredContainer = await _featureHelper.UpdateContainerAsync(taskDetails, restoredContainer.Guid, patchRequest);
				}

				await BackupSitePagesLibraryAsync(restoredContainer, site, taskDetails);
			}
			catch (SelridorTaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_featureHelper.Logger.Error(ex, nameof(BackupPagesAsync));
			}
		}

		private async Task<IEnumerable<ResultBackupPage>> BackupSitePagesLibraryAsync(ProtectedObjectDetails restoredContainer, Microsoft.Graph.Site site, SharePointTaskDetails taskDetails)
		{
			var workingPagesItems = await GetSitePagesLibraryAsync(site.WebUrl, taskDetails.CancellationSource.Token);
			var cloudPageSource = workingPagesItems
				.Where(s => s.PageLayoutType != "Undefined")
				.ToList();

			List<ProtectedObjectDetails> protectedPageItems;

			if (!taskDetails.Options.ForceFullBackup)
			{
				protectedPageItems = await GetSynchronizedContainersAsync(taskDetails, restoredContainer, FileType.SHAREPOINT_PAGE_FILE)
					.Where(c => !c.Deleted)
					.ToListAsync();
			}
			else
			{
				protectedPageItems = new List<ProtectedObjectDetails>();
			}

			// Both sets compare case-insensitively, so ids that differ only in letter case count
			// as the same page when checking presence.
			var protectedPageItemIds = new HashSet<string>(protectedPageItems.Select(s => s.ExternalSourceId), StringComparer.OrdinalIgnoreCase);
			var cloudPageSourceIds = new HashSet<string>(cloudPageSource.Select(s => s.ExternalSourceId), StringComparer.OrdinalIgnoreCase);

			// Removes backup objects whose page is no longer in the library. Each one adds one to
			// progress. A failed removal is logged and counts toward nothing else, and the run
			// goes on with the rest.
			await protectedPageItems
				.Where(pod => !cloudPageSourceIds.Contains(pod.ExternalSourceId))
				.ToAsyncEnumerable()
				.SelectAwait(async protectedPageItem =>
				{
					_featureHelper.PushDiagnosticData(taskDetails, progressCount: 1);
					if (!await RemovePageItemAsync(taskDetails, container: protectedPageItem))
					{
						_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status failed", FileType.SHAREPOINT_PAGE_FILE, protectedPageItem?.ExternalSourceId ?? "", Office365ChangeType.Delete);
						return null;
					}

					_featureHelper.PushDiagnosticData(taskDetails,
						backupCount: new Counter(count: 1),
						backupDeltaCount: new DeltaCounter(count: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", FileType.SHAREPOINT_PAGE_FILE, protectedPageItem?.ExternalSourceId ?? "", Office365ChangeType.Delete);

					return protectedPageItem;
				})
				.Where(item => item != null)
				.ToListAsync();

			// Pages that have no stored copy are sent as Add. With ForceFullBackup the stored list
			// is empty, so every page becomes an Add.
			var ingnorePageItems = cloudPageSource
				.Where(page => !protectedPageItemIds.Contains(page.ExternalSourceId))
				.Select(item => new DetailsBackupPage(item, ChangeType.Add))
				.ToList();

			// A stored page counts as changed only when its modification time, in Unix
			// milliseconds, differs from the stored LastWriteDate. For example, 1700000000000
			// against 1699999999000 is an Update. A page with no LastModifiedDateTime is never
			// sent as an Update here.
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

			// Home-layout pages with a null CanvasContent1 are sent as Update on every run,
			// whatever their time. The same page can then also appear as an Add or Update entry.
			// SendMetadataFiles keeps only one entry per id.
			var expirePageItems = cloudPageSource
				.Where(page => "Home".Equals(page.PageLayoutType) && page.CanvasContent1 == null)
				.Select(item => new DetailsBackupPage(item, ChangeType.Update)).ToList();

			var details = ingnorePageItems.Concat(updatePageItems).Concat(expirePageItems).ToList();
			var result = await BackupPageItemsAsync(details, taskDetails, restoredContainer).ToListAsync();

			return result;
		}

		public IAsyncEnumerable<ResultBackupPage> BackupPageItemsAsync(IEnumerable<DetailsBackupPage> sourcePageItems, SharePointTaskDetails taskDetails, ProtectedObjectDetails container)
		{
			// Pages move through the pipeline in batches of 25. Each batch finishes its delete,
			// metadata, stage, store and confirm steps before the next batch starts.
			return sourcePageItems
				.Buffer(25)
				.ToAsyncEnumerable()
				.SelectMany(backupPages => ExecutePageFileOnFileSystem(backupPages.ToList(), taskDetails, container));
		}

		private async IAsyncEnumerable<ResultBackupPage> ExecutePageFileOnFileSystem(IReadOnlyCollection<DetailsBackupPage> executePageItems, SharePointTaskDetails taskDetails, ProtectedObjectDetails container)
		{
			#region Delete files

			// Despite its name, this holds every Add or Update entry. These pages go on to
			// metadata registration and staging, while DeleteObject entries take the delete path
			// above.
			var needDelete = executePageItems
				.Where(backupPage => backupPage.Action != ChangeType.NoChange && backupPage.Action != ChangeType.DeleteObject)
				.ToList();

			var deletePageItems = executePageItems.Where(w => w.Action == ChangeType.DeleteObject)
				.ToAsyncEnumerable()
				.SelectAwait(async deleteItem => await DeletePageItemAsync(taskDetails, deleteItem));

			await foreach (var result in deletePageItems)
			{
				_featureHelper.PushDiagnosticData(taskDetails, progressCount: 1);
				if (result.BackedUp)
				{
					_featureHelper.PushDiagnosticData(taskDetails,
						backupCount: new Counter(count: 1),
						backupDeltaCount: new DeltaCounter(count: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", FileType.SHAREPOINT_PAGE_FILE, result.Page.ExternalSourceId, ChangeType.DeleteObject);
				}

				yield return result;
			}

			#endregion

			#region Save files on file system

			// The order matters. Each page must first get a metadata response, which supplies
			// TempGuid and ProtectedObjectGuid. Staging uses that response, and confirmation uses
			// the ids returned from storing.
			var details = await SendMetadataFiles(taskDetails, needDelete, container);

			var stagesPageItems = await details.ToAsyncEnumerable()
				.SelectAwait(async files => await SaveFilesToFileSystem(files, taskDetails))
				.ToListAsync();


			// Storing runs with CancellationToken.None, so objects already staged are always
			// stored even after the task is cancelled.
			var storePageItems = await StorageProvider.StoreObjectsAsync<StoreBackupPage>(stagesPageItems, CancellationToken.None).ToListAsync();
			var confirmedPageItems = await SendConfirmationSavedFiles(taskDetails, storePageItems);

			foreach (var result in confirmedPageItems)
			{
				_featureHelper.PushDiagnosticData(taskDetails, progressCount: 1);
				if (result.BackedUp)
				{
					_featureHelper.PushDiagnosticData(taskDetails,
						backupCount: new Counter(count: 1),
						backupDeltaCount: new DeltaCounter(count: 1));

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed",
						FileType.SHAREPOINT_PAGE_FILE,
						result.Page.ExternalSourceId,
						ChangeType.Add);
				}
				else
				{

					// A page that is not backed up counts only in the fourth Counter argument, and
					// its delta count is left unchanged.
					_featureHelper.PushDiagnosticData(taskDetails, backupCount: new Counter(null, null, null, 1));
				}

				yield return result;
			}

			#endregion
		}

		private async Task<List<ResultBackupPage>> SendConfirmationSavedFiles(SharePointTaskDetails taskDetails, IEnumerable<StoreBackupPage> resultSavedPages)
		{
			try
			{

				// Pages with a TempGuid are reported to the service for confirmation. Pages
				// without one go straight into the result unconfirmed. A backed-up page with a
				// null TempGuid still gets a null key, so it also skips confirmation.
				var itemGroups = resultSavedPages.Select(backupPage => !string.IsNullOrEmpty(backupPage.TempGuid) || backupPage.BackedUp
					? new { Key = backupPage.TempGuid, Value = backupPage }
					: new { Key = (string)null, Value = backupPage }).ToLookup(k => k.Key != null);

				var resultBackupPageItems = itemGroups[false].Select(item => new ResultBackupPage(item.Value.Page, item.Value.Action, item.Value.BackedUp, item.Value.TempGuid)).ToList();
				var resultSavedPageItemsToConfirmation = itemGroups[true].Select(s => s.Value).ToList();

				var dataLocations = resultSavedPageItemsToConfirmation.Select(c =>
					new ConfirmationSaveFileRequest
					{
						IsSuccess = c.BackedUp,
						ProtectedObjectGuid = c.Guid,
						ProtectedObjectVersionGuid = c.VersionGuid,
						ProtectedObjectTempGuid = c.TempGuid,
						IsNewFile = c.IsNewFile,
						FileSize = c.Page.FileSize
					}).ToList();

				await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(dataLocations, taskDetails.CancellationSource.Token);

				var finishedPageItems = resultSavedPageItemsToConfirmation
					.Select(s => new ResultBackupPage(s.Page, s.Action, s.BackedUp, s.TempGuid))
					.ToList();

				// Unconfirmed pages come first in the result, then the confirmed ones. The input
				// order is not kept.
				return resultBackupPageItems.Concat(finishedPageItems).ToList();
			}
			catch (SelridorTaskCanceledException)
			{
				throw;
			}
			catch (Exception exception)
			{
				_featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SendConfirmationSavedFiles));

				// If confirmation fails, every page in the batch is reported as not backed up,
				// including pages that were stored.
				return resultSavedPages.Select(s => new ResultBackupPage(s.Page, s.Action, false, s.TempGuid)).ToList();
			}
		}

		private async Task<List<DetailsBackupPageItem>> SendMetadataFiles(SharePointTaskDetails taskDetails, IReadOnlyCollection<DetailsBackupPage> decoratedPageItems, ProtectedObjectDetails container)
		{
			try
			{
				// Keeps the entry with the latest LastModifiedDateTime for each ExternalSourceId.
				// The other entries are returned with an invalid response, so they are never
				// staged. This also keeps ToDictionary below from failing on a duplicate key.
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
						return new DetailsBackupPageItem(s.Page, s.Action, null, new FileMetadataResponse { IsValid = false });
					}).ToList();

				var filtered = duplicateItems.Select(s => s.Item).ToList();
				var dictionary = filtered.ToDictionary(d => d.Page.ExternalSourceId);

				var request = dictionary.Values
					.Select(item => new FileMetadataRequest(
						item.Page.ExternalSourceId,
						item.Page.FileName,
						container.Guid,
						FileType.SHAREPOINT_PAGE_FILE,
						string.Empty,
						new DateTimeOffset(item.Page.LastModifiedDateTime.Value).ToUnixTimeMilliseconds(),
						metadata: CreateMetadata(item.Page)))
					.ToList();

				await foreach (var item in _selridorRestService.SendMetadataFilesAsync(request, taskDetails.CancellationSource.Token))
				{
					// Each response is matched to its page by ExternalSourceId. A response id that
					// was not in the request throws, and the catch below marks the batch invalid.
					var file = dictionary[item.ExternalSourceId];
					results.Add(new DetailsBackupPageItem(file.Page, file.Action, null, item));
				}

				return results;
			}
			catch (SelridorTaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SendMetadataFiles));

				return decoratedPageItems
					.Select(s => new DetailsBackupPageItem(s.Page, s.Action, null, new FileMetadataResponse { IsValid = false }))
					.ToList();
			}
		}

		private async Task<StageBackupPage> SaveFilesToFileSystem(DetailsBackupPageItem decoratedPageItem, SharePointTaskDetails taskDetails)
		{
			try
			{
				// Without a valid metadata response there is nowhere to stage the content, so the
				// page is reported as not staged.
				if (decoratedPageItem.MetadataResponse == null ||
					!decoratedPageItem.MetadataResponse.IsValid)
				{
					return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, null);
				}

				// Empty content is only logged. The page is still staged as a zero-length file.
				if (string.IsNullOrEmpty(decoratedPageItem.Page.WikiField) && string.IsNullOrEmpty(decoratedPageItem.Page.CanvasContent1))
				{
					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status content_empty",
						FileType.SHAREPOINT_PAGE_FILE,
						decoratedPageItem.Page.ExternalSourceId,
						Office365ChangeType.None);
				}

				byte[] pageStream;
				// Wiki pages store their body in WikiField. Site pages and any other page type use
				// CanvasContent1.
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

				// Empty content uses Stream.Null rather than an empty MemoryStream. Both have a
				// Length of 0.
				Stream fileStream = pageStream.Length == 0 ? Stream.Null : new MemoryStream(pageStream);
				await using (fileStream)
				{
					// Set before saving, because the confirmation request later reads FileSize
					// from the page.
					decoratedPageItem.Page.FileSize = pageStream.Length;
					await StageProvider.SaveAsync(fileStream, decoratedPageItem.MetadataResponse, cancellationToken: taskDetails.CancellationSource.Token);
					_featureHelper.PushDiagnosticData(taskDetails,
						backupDeltaCount: new DeltaCounter(sizeInBytes: fileStream.Length));
				}

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, true, decoratedPageItem.MetadataResponse?.TempGuid, decoratedPageItem.MetadataResponse?.ProtectedObjectGuid);
			}
			catch (InvalidFileSizeException)
			{
				_featureHelper.Logger.Error("Files size don't match. File details: Name={FileName}.aspx, TempGuid={TempGuid}, Id={ExternalSourceId}",
					decoratedPageItem.Page.FileName,
					decoratedPageItem.MetadataResponse?.TempGuid,
					decoratedPageItem.Page.ExternalSourceId);

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, decoratedPageItem.MetadataResponse?.TempGuid, decoratedPageItem.MetadataResponse?.ProtectedObjectGuid);
			}
			catch (DeviceOutOfSpaceException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_featureHelper.ErrorHandler.SetError(decoratedPageItem.Page.UniqueId.ToString(), ex);
				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SaveFilesToFileSystem));

				return new StageBackupPage(decoratedPageItem.Page, decoratedPageItem.Action, false, decoratedPageItem.MetadataResponse?.TempGuid, decoratedPageItem.MetadataResponse?.ProtectedObjectGuid);
			}
		}

		private async Task<ResultBackupPage> DeletePageItemAsync(SharePointTaskDetails taskDetails, DetailsBackupPage detailsBackupPage)
		{
			try
			{
				var removePageItemAsync = await RemovePageItemAsync(taskDetails, null, detailsBackupPage.Page);
				return new ResultBackupPage(detailsBackupPage.Page, detailsBackupPage.Action, removePageItemAsync);
			}
			catch (SelridorTaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{

				_featureHelper.ErrorHandler.SetError(detailsBackupPage.Page.UniqueId.ToString(), ex);
				_featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(DeletePageItemAsync));


				return new ResultBackupPage(detailsBackupPage.Page, detailsBackupPage.Action, false);
			}
		}

		/// <summary>
		/// When both are given, the container's ExternalSourceId is used. Any failure other than
		/// cancellation is logged and returns false.
		/// </summary>
		private async Task<bool> RemovePageItemAsync(SharePointTaskDetails taskDetails, ProtectedObjectDetails container, SitePage item = null)
		{
			var externalSourceId = container?.ExternalSourceId ?? item?.ExternalSourceId;

			try
			{
				await _selridorRestService.DeleteProtectedObjectByExternalIdAsync(externalSourceId, taskDetails.CancellationSource.Token);
				return true;
			}
			catch (SelridorTaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_featureHelper.Logger.Warning(ex, "Can't delete object with externalId '{id}'", externalSourceId);
				return false;
			}
		}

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

		private IAsyncEnumerable<ProtectedObjectDetails> GetSynchronizedContainersAsync(SharePointTaskDetails taskDetails, ProtectedObjectDetails parent, FileType fileType)
		{
			var request = new ProtectedObjectUserSearchRequest
			{
				Parent = new NameAndGuidListRecord { Guid = parent.Guid, Name = parent.Name },
				Recursive = true,
				Types = new List<FileType> { fileType }
			};

			// Stored objects are fetched in pages of 25. Recursive matches everything under the
			// container, not just its direct children.
			var result = _selridorRestService.GetAllProtectedObjectsAsync(request, batchSize: 25, cancellationToken: taskDetails.CancellationSource.Token);
			return result;
		}

		private async Task<List<SitePage>> GetSitePagesLibraryAsync(string siteUrl, CancellationToken token = default)
		{
			var context = _sharePointProvider.GetClientContextForSite(siteUrl);

			// Loads every item of the SitePages list in one query.
			ListItemCollection items = context.Web.GetList($"{siteUrl}/SitePages").GetItems(CamlQuery.CreateAllItemsQuery());

			context.Load(items);
			await context.ExecuteQueryAsync();

			var uniqueHashSet = new HashSet<string>();
			var pageInfoItems = await items.ToAsyncEnumerable()
				.SelectAwait(async listItem =>
				{
					if (listItem.ContentType.Name == "Wiki Page")
					{
						return CreateWikiPage(listItem);
					}

					// An item with a PageLayoutType value, or a backing file that exists, is
					// treated as a modern page. Anything else becomes an "Undefined" placeholder,
					// which is filtered out by the caller.
					if (listItem["PageLayoutType"]?.ToString() != null)
					{
						return await CreateSitePageAsync(context, listItem);
					}

					if (!listItem.File.ServerObjectIsNull() && listItem.File.Exists)
					{
						return await CreateSitePageAsync(context, listItem);
					}

					_featureHelper.Logger.Information("{PageType} '{ExternalSourceId}', action '{Action}', status completed", FileType.SHAREPOINT_PAGE_FILE, listItem["UniqueId"]?.ToString() ?? "", Office365ChangeType.Ignore);
					return new SitePage { PageLayoutType = "Undefined" };
				})
				.Where(w =>
				{
					var uniqueId = w.UniqueId.ToString();
					if (string.IsNullOrEmpty(uniqueId))
					{
						return true;
					}

					// SharePoint can return the same item more than once. Only the first one is
					// kept, and later copies are logged and dropped.
					if (uniqueHashSet.Add(uniqueId))
					{
						return true;
					}

					_featureHelper.Logger.WarningWithSource("SharePoint returned object more than once: {id}", nameof(PageLibraryBackupFeature), nameof(GetSitePagesLibraryAsync), uniqueId);
					return false;
				}).ToListAsync(token);

			return pageInfoItems;
		}

		private static async Task<SitePage> CreateSitePageAsync(ClientContext context, ListItem listItem)
		{
			var pageLayoutType = listItem["PageLayoutType"]?.ToString();
			var listItemVersion = listItem.Versions.FirstOrDefault(v => v.IsCurrentVersion);
			// Guid.Parse throws if UniqueId is missing, which fails the whole library read.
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

			// Without a backing file the page has no Url, FileName or LastModifiedDateTime.
			if (listItem.File.ServerObjectIsNull())
			{
				return page;
			}

			page.Url = listItem.File.ServerRelativeUrl;
			page.FileName = listItem.File.Name;
			page.LastModifiedDateTime = listItem.File.TimeLastModified;
			page.CanvasContent1 = await GetFileCanvasContentAsync(context, listItem.File.ServerRelativeUrl);

			return page;
		}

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

		private static async Task<string> GetFileCanvasContentAsync(ClientContext context, string serverRelativeUrl)
		{
			File file = context.Web.GetFileByServerRelativeUrl(serverRelativeUrl);

			// The Web object is loaded in the same round trip if it has not been loaded yet.
			if (context.Web.ServerObjectIsNull())
			{
				context.Load(context.Web);
			}

			context.Load(file);
			context.Load(file.ListItemAllFields);

			await context.ExecuteQueryAsync();

			// CanvasContent1 is read through the file's list item, which needs its own query per
			// page.
			return (file.ListItemAllFields["CanvasContent1"]?.ToString()).ToValidCanvasString();
		}

		/// <summary>
		/// The stream is returned positioned at its end, so callers must rewind it before reading.
		/// On any error it is returned empty or partly filled, and nothing is thrown.
		/// </summary>
		public async Task<System.IO.MemoryStream> GetFileByServerRelativeUrlAsync(string siteUrl, string serverRelativeUrl)
		{
			var ms = new MemoryStream();

			try
			{
				ClientContext context = _sharePointProvider.GetClientContextForSite(siteUrl);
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
