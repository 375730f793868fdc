/*
 * Swaps id characters between Graph form and EWS form, for example "a_b-c" to "a+b/c" and back.
 */
namespace JalveBex.Core.Office365.Infrastructure.Converters
{
    public static class GraphEVSConverter
    {
        public static string ConvertToEWSIdFormat(string id) => id.Replace("_", "+").Replace("-", "/");

        public static string ConvertToGraphIdFormat(string id) => id.Replace("+", "_").Replace("/", "-");
    }
}
