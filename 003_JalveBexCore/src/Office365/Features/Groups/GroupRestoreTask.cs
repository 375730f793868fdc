/*
 * Defines a group restore task that joins the feature framework as a feature over Office 365 task
 * details, with a settable Serilog logger and asynchronous disposal.
 */
using System;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.Features.Groups;
public class GroupRestoreTask : IFeature, IFeature<IOffice365TaskDetails>, IAsyncDisposable
{

    public Serilog.ILogger Logger { get; set; }

    public async ValueTask DisposeAsync()
    {
    }

    /// <summary>
    /// Takes the Office 365 task details, the Selridor REST service and the configuration, and
    /// returns a Task for the caller to await.
    /// </summary>
    public async Task ExecuteTaskAsync(IOffice365TaskDetails taskDetails, IPublicSelridorRestService restService, Configuration configuration)
    {
    }
}
