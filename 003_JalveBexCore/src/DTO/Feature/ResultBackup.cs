/*
 * The outcome for one item: its change type, whether it was backed up, its size and an optional
 * temp guid.
 */
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.DTO.Feature;

public record ResultBackup<T>(T Item, Office365ChangeType Action, bool BackedUp, long Size, string TempGuid = null);
