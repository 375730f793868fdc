/*
 * Value type tags: STRING, BOOLEAN, INTEGER, LONG and DOUBLE each have an _ARRAY form; BASE64,
 * TIMESTAMP and TEXT do not.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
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
