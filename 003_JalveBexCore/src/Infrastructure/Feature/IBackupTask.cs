namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Marks a backup: a backup feature, its metadata and the parts it runs carry it, so that features
/// and helpers tell a backup from a restore by this interface.
/// </summary>
public interface IBackupTask
{
}
