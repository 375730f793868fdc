namespace JalveBex.Core.Selridor.Enum;

/// <summary>
/// Assignment operation: ASSIGN is 0 and UNASSIGN is 1.
/// </summary>
public enum ServiceSynchronizationOperation
{
    ASSIGN = 0,
    UNASSIGN
}
