/*
 * Pairs an untyped value with a SelridorValueType tag, which is written and read by enum name, and
 * maps the tag to the CLR type that the value can be converted to.
 */
using Newtonsoft.Json;
using JalveBex.Core.Selridor.Enum;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TypeAndValueObject
    {
        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>
        /// Required.Always makes deserialization fail without valueType, and StringEnumConverter
        /// reads and writes it by its name instead of its number.
        /// </summary>
        [JsonProperty("valueType", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public SelridorValueType ValueType { get; set; }


        /// <summary>
        /// Maps the tag through a switch. TIMESTAMP gives long like LONG, and BASE64 gives string
        /// like STRING, so callers cannot tell those pairs apart from the returned type alone.
        /// </summary>
        public Type GetValueObjectType()
        {
            switch (ValueType)
            {
                case SelridorValueType.BOOLEAN:
                    return typeof(bool);
                case SelridorValueType.INTEGER:
                    return typeof(int);
                case SelridorValueType.LONG:
                    return typeof(long);
                case SelridorValueType.STRING:
                    return typeof(string);
                case SelridorValueType.TIMESTAMP:
                    return typeof(long);
                case SelridorValueType.STRING_ARRAY:
                    return typeof(List<string>);
                case SelridorValueType.BASE64:
                    return typeof(string);
                case SelridorValueType.BOOLEAN_ARRAY:
                    return typeof(List<bool>);
                case SelridorValueType.INTEGER_ARRAY:
                    return typeof(List<int>);
                case SelridorValueType.LONG_ARRAY:
                    return typeof(List<long>);
                case SelridorValueType.DOUBLE:
                    return typeof(double);
                case SelridorValueType.DOUBLE_ARRAY:
                    return typeof(List<double>);
                // Any tag not listed above falls back to string.
                default:
                    return typeof(string);
            }
        }
    }
}
