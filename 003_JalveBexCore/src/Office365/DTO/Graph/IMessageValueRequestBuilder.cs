/*
 * Builds the request that fetches a message value as bytes.
 */
namespace JalveBex.Core.Office365.DTO.Graph;

public interface IMessageValueRequestBuilder
{
    IMessageValueRequest Request();
}
