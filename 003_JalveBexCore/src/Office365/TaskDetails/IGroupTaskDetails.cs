/*
 * Adds group id and group GUID strings to Office 365 task details.
 */
using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.TaskDetails;
public interface IGroupTaskDetails : IOffice365TaskDetails
{
  string GroupId { get; }
  string GroupGuid { get; }
}
