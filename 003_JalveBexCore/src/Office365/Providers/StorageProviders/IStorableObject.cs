/*
 * Pairs a stored item's storage object with its size; both are settable.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders;

public interface IStorableObject
{
  IStorageObject StorageObject { get; set; }
  long Size { get; set; }
}
