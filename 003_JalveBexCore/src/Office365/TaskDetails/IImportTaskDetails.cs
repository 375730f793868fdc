/*
 * Import task details with four switches that choose which Office 365 object kinds to import. A
 * nested user filter holds usage location, country and office location string lists.
 */
using JalveBex.Core.Office365.DTO;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.TaskDetails;

public interface IImportTaskDetails : IOffice365TaskDetails
{
  bool ImportSites { get; }

  bool ImportGroups { get; }

  bool ImportUsers { get; }

  bool ImportTeams { get; }

  IUserFilter UserFilter { get; }

  public interface IUserFilter
  {
    List<string> UsageLocation { get; init; }

    List<string> Country { get; init; }

    List<string> OfficeLocation { get; init; }
  }
}
