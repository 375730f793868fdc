/*
 * Adds source user identity fields, plus a destination external id and email, to Office 365 task
 * details.
 */
using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.TaskDetails;
public interface IUserTaskDetails : IOffice365TaskDetails
{
  string UserEmail { get; }
  string UserGuid { get; }
  string UserName { get; }
  string UserExternalSourceId { get; }

  string DestinationExternalSourceId { get; }
  string DestinationExternalEmail { get; }
}
