/*
 * Registers a Teams installed-app restore task with its metadata type and the Office 365 service
 * through the Feature attribute.
 */
using JalveBex.Core.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.TaskDetails;
using Serilog;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

[Feature(typeof (TeamsInstalledAppRestoreTaskMetadata), typeof (Services.Office365Service))]
public sealed class TeamsInstalledAppRestoreTask : IFeature<IOffice365TaskDetails>
{
	/// <summary>
	/// Nothing is held, so disposal returns an already completed ValueTask.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		return default;
	}

	public ILogger Logger { get; set; }

	public async Task ExecuteTaskAsync(IOffice365TaskDetails taskDetails, IPublicSelridorRestService restService, JalveBex.Core.DTO.Configuration configuration)
	{
	}
}
