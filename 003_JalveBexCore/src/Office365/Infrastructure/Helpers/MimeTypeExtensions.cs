namespace JalveBex.Core.Office365.Infrastructure.Helpers;

public static class MimeTypeExtensions
{
    /// <summary>
    /// Word, Excel, PowerPoint, Visio and OneNote documents, in their Open XML and older binary
    /// types. SharePoint may write its own properties into such a file when it is downloaded, so
    /// its content can differ from the hash the drive reports.
    /// </summary>
    public static bool IsOfficeFile(this string mimeType)
    {
        if (string.IsNullOrEmpty(mimeType))
        {
            return false;
        }

        return mimeType.StartsWith("application/vnd.openxmlformats-officedocument.", StringComparison.OrdinalIgnoreCase) ||
               mimeType.StartsWith("application/vnd.ms-", StringComparison.OrdinalIgnoreCase) ||
               mimeType.StartsWith("application/vnd.visio", StringComparison.OrdinalIgnoreCase) ||
               mimeType.Equals("application/msword", StringComparison.OrdinalIgnoreCase) ||
               mimeType.Equals("application/onenote", StringComparison.OrdinalIgnoreCase);
    }
}
