/*
 * Error codes kept as strings, so they compare directly against text codes.
 */
namespace JalveBex.Core.Office365.DTO.Graph;

internal static class GraphErrorCodes
{
    /// <summary>
    /// Each value is text of digits, not a number, so the match is by string equality and leading
    /// digits are not ignored.
    /// </summary>
    public const string MsalClientIdNotFound = "700016";
    public const string MsalIncorrectClientSecret = "7000215";
    public const string MsalIncorrectTentantId = "90002";
    public const string MsalExpiredClientSecret = "7000222";
    public const string MsalApplicationIsDisabled = "7000112";
}
