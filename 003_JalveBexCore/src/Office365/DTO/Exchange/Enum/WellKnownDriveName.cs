/*
 * Drive kinds; None is 0, the default for an unset field.
 */
namespace JalveBex.Core.Office365.DTO.Exchange.Enum;

public enum WellKnownDriveName
{
    None,
    OneDrive,
    SharePoint
}
