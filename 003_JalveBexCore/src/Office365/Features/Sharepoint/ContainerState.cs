/*
 * Container state: Deleted (0) or Other (1).
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal enum ContainerState
{
    Deleted,
    Other
}
