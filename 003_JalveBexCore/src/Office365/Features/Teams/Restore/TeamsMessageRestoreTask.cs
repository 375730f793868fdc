/*
 * Describes a Teams conversation restore feature and ties it to the Office 365 service. The
 * metadata gives the base class a feature name, the string "teams", a true flag and the request
 * parameter keys. The task class is linked to that metadata through its Feature attribute.
 */
using System.Collections.Immutable;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.TaskDetails;
using Serilog;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

public sealed class TeamsMessageRestoreTaskMetadata : FeatureMetadata
{
	public TeamsMessageRestoreTaskMetadata() : base(new FeatureName("TEAMS CONVERSATION RESTORE"),
		"teams",
		true,
		new CustomParameterKeyRequestBuilder()
			.SetDeleted(null)
			.SetDestinationResource(RequestParameterNames.DestinationTeamsMessage,
				"Destination teams conversations")
			.SetIncludeInRestore(null)
			.SetOverwrite(null)
			.SetPointInTime(null)
			.Build().ToImmutableArray())

	{
	}
}

[Feature(typeof (TeamsMessageRestoreTaskMetadata), typeof (Services.Office365Service))]
public sealed class TeamsMessageRestoreTask : IFeature<IOffice365TaskDetails>
{
	public ValueTask DisposeAsync()
	{
		return default;
	}

	public ILogger Logger { get; set; }

	public async Task ExecuteTaskAsync(IOffice365TaskDetails taskDetails, IPublicSelridorRestService restService, JalveBex.Core.DTO.Configuration configuration)
	{
	}
}
