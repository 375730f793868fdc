/*
 * Backs up Exchange contacts as a BackupFeatureBase for contact folders and contacts. Pending
 * items are narrowed to one protected container. Each item then passes through an Akka Streams
 * graph that, depending on SaveFileToFileSystem, sends it either to the file-system action or to
 * the contact-sending stage, and both results are merged into one stream.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using MediatR;
using Microsoft.Graph;
using Serilog;
using Azure.Storage.Blobs;
using JalveBex.Core.DTO;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;

namespace JalveBex.Core.Office365.Features
{
  public partial class ExchangeContactsBackupFeature : BackupFeatureBase<ContactFolder, Contact>
  {
    private readonly IPublicSelridorRestService _selridorRestService;
    private readonly IContactProvider _contactProvider;
    private readonly IProviderBase<ContactFolder> _providerBase;

    /// <summary>
    /// No drive applies to contacts, so the base gets WellKnownDriveName.None; the provider and
    /// REST service are also kept in this class's fields.
    /// </summary>
    public ExchangeContactsBackupFeature(ILogger logger, IPublicSelridorRestService selridorRestService, IContactProvider contactProvider, IProviderBase<ContactFolder> providerBase, IMediator mediator, User sourceAccount, IStageProvider stageProvider, IStorageProvider storageProvider, ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler) : base(logger, selridorRestService, WellKnownDriveName.None, providerBase, mediator, sourceAccount, stageProvider, storageProvider, errorHandler, configuration, transferTimeHandler)
    {
      _selridorRestService = selridorRestService;
      _contactProvider = contactProvider;
      _providerBase = providerBase;
    }

    public override ConcurrentDictionary<string, Contact> FilterUnprotectedItemsToBackup(OfficeTaskDetails task, User sourceAccount, ProtectedObjectDetails container)
    {
      // A contact with a blank ParentFolderId is kept for whatever container is given; any other
      // contact must match the container's ExternalSourceId.
      return new ConcurrentDictionary<string, Contact>(UnprotectedItems
        .Where(ui => string.IsNullOrWhiteSpace(ui.Value.ParentFolderId) || ui.Value.ParentFolderId == container.ExternalSourceId));
    }

    private Flow<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, System.Exception), NotUsed> UploadFilesToBackup(OfficeTaskDetails task, ProtectedObjectDetails container)
    {
      return Flow.FromGraph(GraphDsl.Create(builder =>
      {
        // Each input is copied to both branches, and the opposite SaveFileToFileSystem filters
        // below drop it in one of them, so while the flag stays unchanged every contact is handled
        // exactly once.
        var broadcast = builder.Add(new Broadcast<(Contact, Office365ChangeType, string)>(2));
        // Results from the two branches are interleaved as they arrive, so output order need not
        // match input order.
        var merge = builder.Add(new Merge<(Contact, Office365ChangeType, bool, bool, System.Exception)>(2));

        builder.From(broadcast)
          .Via(Flow.Create<(Contact, Office365ChangeType, string)>().Where(_ => SaveFileToFileSystem))
          .Via(ExecuteActionOnFileSystem(task, container))
          .To(merge);
        builder.From(broadcast)
          .Via(Flow.Create<(Contact, Office365ChangeType, string)>().Where(_ => !SaveFileToFileSystem))
          .Via(SendContact(task, container))
          .To(merge);

        // Exposes the broadcast inlet and merge outlet so callers see a single stage.
        return new FlowShape<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, System.Exception)>(broadcast.In, merge.Out);
      }));
    }
  }
}
