/*
 * Pulls the continuation token out of a Graph collection page's next-page or delta link, read from
 * the page's AdditionalData. GetToken returns null when the link is missing or blank, when no
 * "token=" occurs, or when it is at position 0. Otherwise it returns the text after "token=" up to
 * the next '&'.
 */
using System.Text.Json;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension
{
    public static class CollectionPageExtensions
    {
        private const string DeltaLink = "@odata.deltaLink";
        private const string NextLink = "@odata.nextLink";
        private const string TokenParameterName = "token=";

        public static string GetSkipToken<TType>(this ICollectionPage<TType> page)
        {
            return GetToken(page, NextLink);
        }

        public static string GetDeltaToken<TType>(this ICollectionPage<TType> page)
        {
            return GetToken(page, DeltaLink);
        }

        private static string GetToken<TType>(this ICollectionPage<TType> page, string oDataType)
        {
            string skipTokenValue = null;

            if (!page.AdditionalData.ContainsKey(oDataType))
            {
                return skipTokenValue;
            }

            // The cast assumes the AdditionalData entry is a System.Text.Json JsonElement holding
            // a string.
            var data = (JsonElement)page.AdditionalData[oDataType];
            var link = data.GetString();

            if (string.IsNullOrWhiteSpace(link))
            {
                return skipTokenValue;
            }

            // The match is case-insensitive, so "$skiptoken=" and "$deltatoken=" both match. For
            // example, "…delta?$deltatoken=abc&x=1" first leaves "abc&x=1", and the '&' cut then
            // returns "abc".
            var skiptokenPosition = link.IndexOf(TokenParameterName, StringComparison.OrdinalIgnoreCase);
            if (skiptokenPosition > 0)
            {
                skipTokenValue = link.Remove(0, skiptokenPosition + TokenParameterName.Length);
            }

            if (skipTokenValue == null)
            {
                return skipTokenValue;
            }

            var lastCharPos = skipTokenValue.IndexOf('&');
            if (lastCharPos > 0)
            {
                skipTokenValue = skipTokenValue.Substring(0, lastCharPos);
            }

            return skipTokenValue;
        }
    }
}
