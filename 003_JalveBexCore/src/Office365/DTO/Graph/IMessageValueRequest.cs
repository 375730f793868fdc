/*
 * Fetches a message value as a raw byte array, with or without a cancellation token.
 */
namespace JalveBex.Core.Office365.DTO.Graph;

public interface IMessageValueRequest
{
    Task<byte[]> GetAsync();
    Task<byte[]> GetAsync(CancellationToken cancellationToken);
}
