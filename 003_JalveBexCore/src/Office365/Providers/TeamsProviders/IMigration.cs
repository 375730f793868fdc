/*
 * Migration mode and completion flags plus a settable creation timestamp.
 */
using System;

namespace JalveBex.Core.Office365.Providers.TeamsProviders;

public interface IMigration
{
  bool MigrationMode { get; }
  bool IsCompletedMigration { get; }
  DateTimeOffset CreatedDateTime { get; set; }
}
