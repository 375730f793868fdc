/*
 * Joins a dictionary into a query string of the form "?k1=v1&k2=v2", in the dictionary's
 * enumeration order, writing keys and values as given without URL-encoding. Null or empty input
 * gives an empty string with no '?'.
 */
using System.Text;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class QueryStringExtenstion
{
    public static string ToQueryString(this Dictionary<string, string> values)
    {
        if (values == null || values.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder finalQueryString = new StringBuilder();

        int count = 0;
        bool isLast = false;
        foreach (string key in values.Keys)
        {
            // The pair at index Count - 1 is the last one, so only that pair gets no trailing '&'.
            if (count == values.Count - 1)
            {
                isLast = true;
            }

            if (isLast)
            {
                finalQueryString.AppendFormat("{0}={1}", key, values[key]);
            }
            else
            {
                finalQueryString.AppendFormat("{0}={1}&", key, values[key]);
            }

            count++;
        }
        finalQueryString.Insert(0, "?");
        return finalQueryString.ToString();
    }
}
