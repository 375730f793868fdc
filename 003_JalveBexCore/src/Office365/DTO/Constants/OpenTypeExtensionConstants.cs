/*
 * Names the open type extension, JalveBex, and its field that stores an item's original id.
 */
namespace JalveBex.Core.Office365.DTO.Constants;

public static class OpenTypeExtensionConstants
{
    public const string ExtensionName = "JalveBex";
    public const string OriginalIdFieldName = "OriginalId";
}
