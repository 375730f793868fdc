namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// A feature that backs up: it runs a cloud task like any feature, and features and helpers tell
/// a backup from a restore by this interface (a task summary counts directories only for backups).
/// </summary>
public interface IBackupTask : IFeature
{
}
