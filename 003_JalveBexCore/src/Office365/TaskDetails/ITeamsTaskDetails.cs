/*
 * Adds team id, team GUID and a site GUID to Office 365 task details.
 */
using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.TaskDetails;
public interface ITeamsTaskDetails : IOffice365TaskDetails
{
  string TeamId { get; }
  string TeamGuid { get; }
  string SiteGuid { get; }
}
