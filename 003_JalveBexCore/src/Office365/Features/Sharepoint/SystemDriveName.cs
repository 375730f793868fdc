namespace JalveBex.Core.Office365.Features.Sharepoint;

/// <summary>
/// Names of system drives to recognise.
/// </summary>
internal static class SystemDriveName
{
    public const string FormServerTemplates = "FormServerTemplates";
    public const string SiteAssets = "SiteAssets";
    /// <summary>
    /// The space is stored as %20, so compare against URL-encoded names.
    /// </summary>
    public const string StyleLibrary = "Style%20Library";
}
