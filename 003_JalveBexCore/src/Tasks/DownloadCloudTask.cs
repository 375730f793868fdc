/*
 * Download task that adds nothing to CloudTask beyond the base constructor's work.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;

public class DownloadCloudTask : CloudTask, IDownloadCloudTask
{
    public DownloadCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration)
    {
    }
}
