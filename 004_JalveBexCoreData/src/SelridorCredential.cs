/*
 * Bundle of agent GUID, server and plain password, each required and fixed at creation.
 */
namespace JalveBex.Core.Data;

public class SelridorCredential
{
    public required string Guid { get; init; }
    public required string SelridorServer { get; init; }
    public required string Password { get; init; }
}
