/*
 * Upper limit used for OneDrive path length, held as 324.
 */
namespace JalveBex.Core.Office365.Infrastructure.Constants;

public static class OfficeConstants
{
    public const int OneDriveMaxPathLength = 324;
}
