namespace JalveBex.Core.Selridor.Enum;

/// <summary>
/// Value kinds numbered from STRING as 0 up to TEXT as 12, with each array kind right after its
/// scalar kind.
/// </summary>
public enum SelridorValueType
{
    STRING = 0,
    STRING_ARRAY,
    BASE64,
    BOOLEAN,
    BOOLEAN_ARRAY,
    INTEGER,
    INTEGER_ARRAY,
    LONG,
    LONG_ARRAY,
    DOUBLE,
    DOUBLE_ARRAY,
    TIMESTAMP,
    TEXT
}
