/*
 * Drive type string for document libraries, in camelCase.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal static class DriveType
{
    public const string DocumentLibrary = "documentLibrary";
}
