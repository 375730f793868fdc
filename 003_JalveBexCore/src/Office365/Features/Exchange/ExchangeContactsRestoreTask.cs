/*
 * Restores a user's Exchange contacts as a cloud task feature. The metadata class registers the
 * feature's name and the custom parameters a restore request may carry, and the attribute ties the
 * task class to that metadata and to Office365Service. Each run resolves the user, builds Graph,
 * EWS and staging providers, then runs two restore features in order: contact lists first, then
 * contacts. Both features share one feature helper and one stage provider, and the task summary is
 * written only after both finish.
 */
namespace JalveBex.Core.Office365.Features.Exchange;

using Core.Infrastructure.Builders;
using JalveBex.Core.DTO;
using JalveBex.Core.Services.Api;
using Core.Infrastructure.Diagnostics;
using Core.Infrastructure.Feature;
using Core.Tasks;
using Infrastructure.Handlers;
using Microsoft.Graph;
using Providers;
using Serilog;
using Services;
using System.Collections.Immutable;

public sealed class ExchangeContactsRestoreTaskMetadata : FeatureMetadata
{
	/// <summary>
	/// The accepted parameter keys come from this builder chain, so a new restore option needs a
	/// setter call here. The result of Build is then frozen into an immutable array.
	/// </summary>
	public ExchangeContactsRestoreTaskMetadata() :
		base(new FeatureName("EXCHANGE CONTACTS RESTORE"), "contacts", true, new CustomParameterKeyRequestBuilder()
			.SetContainer()
			.SetDeleted()
			.SetDestinationAccountMail()
			.SetExcludeFromRestore()
			.SetIncludeInRestore()
			.SetOverwrite()
			.SetPointInTime()
			.Build().ToImmutableArray())
	{
	}
}

[Feature(typeof(ExchangeContactsRestoreTaskMetadata), typeof(Office365Service))]
public sealed class ExchangeContactsRestoreTask : IFeature, IFeature<ICloudTask>
{
	/// <summary>
	/// Only factories are stored, so each run of ExecuteTaskAsync builds its own providers.
	/// </summary>
	private readonly ContactProvider.Factory _contactProviderFactory;
	private readonly ContactFolderProvider.Factory _contactFolderProviderFactory;
	private readonly ProviderBase.Factory<ContactFolder> _providerBaseFactory;
	private readonly MSGraphProvider.GraphFactory _graphFactory;
	private readonly FeatureHelper.Factory _featureHelperFactory;
	private readonly EWSProvider.Factory _ewsProviderFactory;

	public ExchangeContactsRestoreTask(
		ILogger logger,
		ContactProvider.Factory contactProviderFactory,
		ContactFolderProvider.Factory contactFolderProviderFactory,
		ProviderBase.Factory<ContactFolder> providerBase,
		FeatureHelper.Factory featureHelperFactory,
		MSGraphProvider.GraphFactory graphFactory,
		Configuration configuration,
		TransferTimeHandler transferTimeHandler,
		EWSProvider.Factory ewsProviderFactory)
	{
		Logger = logger;
		_contactProviderFactory = contactProviderFactory;
		_contactFolderProviderFactory = contactFolderProviderFactory;
		_providerBaseFactory = providerBase;
		_featureHelperFactory = featureHelperFactory;
		_graphFactory = graphFactory;
		Configuration = configuration;
		TransferTimeHandler = transferTimeHandler;
		_ewsProviderFactory = ewsProviderFactory;
	}

	public ILogger Logger { get; set; }
	private Configuration Configuration { get; }

	private TransferTimeHandler TransferTimeHandler { get; }

	/// <summary>
	/// Nothing is held between runs, so disposal just returns an already completed ValueTask.
	/// </summary>
	public ValueTask DisposeAsync() => default;

	public async Task ExecuteTaskAsync(
		ICloudTask cloudTask,
		IPublicCloudRestService restService,
		Configuration configuration,
		ErrorHandler errorHandler,
		ITaskProgressSender taskProgressSender,
		Akka.Streams.ActorMaterializer actorMaterializer)
	{
		var userCloudTask = cloudTask as IUserCloudTask;
		// The as cast yields null for any task that is not a user task, so such tasks fail here
		// with ArgumentNullException before any provider is built.
		ArgumentNullException.ThrowIfNull(userCloudTask, nameof(userCloudTask));
		ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
		// Using declarations dispose in reverse order at method end, so the providers built from
		// graphProvider further down are disposed before it. This provider and the EWS provider
		// get the configuration argument, while the other providers get the instance passed to the
		// constructor.
		using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);
		var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(userCloudTask);
		ArgumentNullException.ThrowIfNull(userId, nameof(userId));
		ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));
		// The provider base below targets this resolved account's Id and Mail.
		var destinationAccount = await graphProvider.GetUserByIdAsync(userId, userEmail);

		var destinationExternalEmail = userCloudTask.DestinationExternalEmail;

		var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
		var metadataProvider = new Providers.Metadata.ContactMetadataProvider(Logger, Configuration, graphProvider);
		var ewsProvider = _ewsProviderFactory(Logger, configuration, cloudTask.GraphConfig, destinationExternalEmail, featureHelper);
		using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
		using var contactFolderProviderFactory = _contactFolderProviderFactory(Logger, graphProvider, cloudTask.AdditionalProperties);
		using var providerBase = _providerBaseFactory(Logger, graphProvider, cloudTask.GraphConfig, destinationAccount.Id, destinationAccount.Mail, TransferTimeHandler, Configuration, featureHelper, cloudTask.AdditionalProperties);
		using var stageProvider = featureHelper.GetStageProvider(userCloudTask);
		var exchangeContactListsRestoreTask = new ExchangeContactListsRestoreFeature(ewsProvider, featureHelper, restService, stageProvider);
		// This call is awaited, so contact lists are fully restored before the contacts feature
		// starts, and both use the same featureHelper and stageProvider.
		await exchangeContactListsRestoreTask.ExecuteTaskAsync(cloudTask, cloudTask.CancellationSource.Token);

		var task = new ExchangeContactsRestoreFeature(Logger, restService, contactProvider, providerBase, featureHelper, destinationAccount, errorHandler, Configuration, TransferTimeHandler, metadataProvider, stageProvider);

		await task.ExecuteTaskAsync(cloudTask, restService, Configuration, errorHandler, taskProgressSender, actorMaterializer);

		// No try block surrounds the two features, so an exception from either one skips this
		// summary.
		featureHelper.SetTaskSummary(cloudTask);
	}
}
