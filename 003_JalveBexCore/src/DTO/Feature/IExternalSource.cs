/*
 * Contract for any object that exposes a read-only external source identifier string.
 */
namespace JalveBex.Core.DTO.Feature
{
    public interface IExternalSource
    {
        string ExternalSourceId { get; }
    }
}
