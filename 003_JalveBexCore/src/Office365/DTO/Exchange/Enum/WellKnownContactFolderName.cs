/*
 * Holds a single well-known contact folder name, Contacts, with value 0.
 */
namespace JalveBex.Core.Office365.DTO.Exchange.Enum;

public enum WellKnownContactFolderName
{
    Contacts,
}
