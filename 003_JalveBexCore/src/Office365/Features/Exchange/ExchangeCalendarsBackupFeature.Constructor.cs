/*
 * Sets up backup of Exchange calendars on the BackupFeatureAkkaBase base class, typed to Calendar
 * containers and Event items. The constructor hands the shared services to the base and keeps the
 * event, attachment, Graph, cloud and calendar providers in fields. It also sets the container
 * type, item type and feature name. FilterUnprotectedItemsToBackup narrows the base's
 * UnprotectedItems to the events that the event provider reports under one container.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Calendar = Microsoft.Graph.Calendar;
using Event = Microsoft.Graph.Event;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
{
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly IEventProvider _eventProvider;
    private readonly IMSGraphProvider _graphProvider;
    private readonly IAttachmentProvider _attachmentProvider;
    private readonly IProviderBase<Calendar> _providerBase;

    /// <summary>
    /// Passes WellKnownDriveName.None to the base along with the shared services.
    /// </summary>
    public ExchangeCalendarsBackupFeature(ILogger logger, IPublicCloudRestService cloudRestService,
        IEventProvider eventProvider, IAttachmentProvider attachmentProvider, IProviderBase<Calendar> providerBase,
        FeatureHelper featureHelper, User sourceAccount, IStageProvider stageProvider, IMSGraphProvider graphProvider,
        ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler) : base(logger,
        cloudRestService, WellKnownDriveName.None, providerBase, featureHelper, sourceAccount, stageProvider,
        errorHandler, configuration, transferTimeHandler)
    {
        _graphProvider = graphProvider;
        _cloudRestService = cloudRestService;
        _eventProvider = eventProvider;
        _attachmentProvider = attachmentProvider;
        _providerBase = providerBase;
        // Calendars are labelled as the containers and events as the items.
        ContainerType = ProtectedObjectType.ExcCalendarContainer;
        FeatureName = "calendars";
        ItemType = ProtectedObjectType.ExcEvent;
    }
    
    public override ConcurrentDictionary<string, Event> FilterUnprotectedItemsToBackup(User sourceAccount, ProtectedObjectDetails container)
    {
        // A null container throws ArgumentNullException before any provider call is made.
        ArgumentNullException.ThrowIfNull(container);
        
        // Sends every unprotected item key in one batch call and blocks until it completes. It
        // keeps the Bkpfile of each entry whose Bkpdir equals the container's ExternalSourceId.
        // Example: entries (dirA, e1) and (dirB, e2) with ExternalSourceId dirA yield [e1].
        var unprotectedIdForContainerList = _eventProvider.GetParentBatchAsync(sourceAccount.Id, UnprotectedItems.Keys.ToList())
            .GetAwaiter().GetResult().Where(w => w.Bkpdir == container.ExternalSourceId).Select(s => s.Bkpfile).ToList();

        // Keeps only the unprotected items whose event Id is in that list and copies them into a
        // new dictionary. If nothing matches, the dictionary is empty.
        return new ConcurrentDictionary<string, Event>(UnprotectedItems.Where(uo =>
            unprotectedIdForContainerList.Contains(uo.Value.Id)));
    }
}
