namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// A download task; it carries nothing beyond the base task.
    /// </summary>
    public interface IDownloadCloudTask : ICloudTask
    {
    }
}
