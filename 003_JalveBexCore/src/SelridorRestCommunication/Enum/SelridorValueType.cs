/*
 * Value kinds; every scalar kind except BASE64, TIMESTAMP and TEXT has a matching _ARRAY variant.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum SelridorValueType
    {
        STRING,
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
}
