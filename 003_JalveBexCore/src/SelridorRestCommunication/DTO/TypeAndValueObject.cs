/*
 * Opt-in base for a loosely typed value: the object Value goes with a required SelridorValueType,
 * written as its member name. GetValueObjectType maps that type to the CLR type the value should
 * take, so callers can convert whatever Newtonsoft read into Value.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TypeAndValueObject
    {
        [JsonProperty(PropertyName = "value")]
        public object Value { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(PropertyName = "valueType", Required = Required.Always)]
        public SelridorValueType ValueType { get; set; }

        public Type GetValueObjectType()
        {
            // Array kinds map to a List of the element type; for example, INTEGER_ARRAY gives
            // List<int>.
            switch (ValueType)
            {
                case SelridorValueType.BOOLEAN:
                    return typeof(bool);
                case SelridorValueType.BOOLEAN_ARRAY:
                    return typeof(List<bool>);
                case SelridorValueType.INTEGER:
                    return typeof(int);
                case SelridorValueType.INTEGER_ARRAY:
                    return typeof(List<int>);
                case SelridorValueType.LONG:
                    return typeof(long);
                case SelridorValueType.LONG_ARRAY:
                    return typeof(List<long>);
                // BASE64 shares the string case, so encoded data comes back as a string.
                case SelridorValueType.BASE64:
                case SelridorValueType.STRING:
                    return typeof(string);
                case SelridorValueType.STRING_ARRAY:
                    return typeof(List<string>);
                // TIMESTAMP maps to long, the same as LONG.
                case SelridorValueType.TIMESTAMP:
                    return typeof(long);
                case SelridorValueType.DOUBLE:
                    return typeof(double);
                case SelridorValueType.DOUBLE_ARRAY:
                    return typeof(List<double>);
                // Any kind not listed falls back to string.
                default:
                    return typeof(string);
            }
        }
    }
}
