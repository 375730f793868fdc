/*
 * Deserialises a JSON array into a list. Any other value becomes a one-element list, or an empty
 * one when conversion gives null.
 */
using Newtonsoft.Json.Linq;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class JsonExtensions
{
    public static List<T> ToList<T>(this string json)
    {
        var token = JToken.Parse(json);
        if (token is JArray)
        {
            return token.ToObject<List<T>>() ?? new List<T>();
        }
        else
        {
            var output = new List<T>();
            var returnValue = token.ToObject<T>();
            if (returnValue != null) output.Add(returnValue);

            return output;
        }
    }
}
