/*
 * Rebuilds a URL after merging its existing query parameters with those added through AddParam.
 * Build splits the URL at its first '?' and parses the query into pairs. Added values win over
 * same-named existing ones, and the merged pairs are appended to the part before the '?'. _rawUrl
 * is set only as a side effect of parsing, which Build does first.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace JalveBex.Core.Infrastructure.Helpers;

public class UrlBuilder
{
    private readonly Dictionary<string, string> _params;
    private readonly List<string> _paramsToRemove;
    private readonly string _url;
    
    private string? _rawUrl;

    public UrlBuilder(string url)
    {
        _url = url;
        _params = new Dictionary<string, string>();
        _paramsToRemove = new List<string>();
    }
    
    public void AddParam(QueryStringKey key, string value)
    {
        // Key names come from the enum with each '_' turned into '-'. Adding the same key twice
        // throws ArgumentException from Dictionary.Add.
        _params.Add(KeyToString(key), value);
    }

    public string Build()
    {
        var allParams = ParseQueryString(_url).Concat(_params).GroupBy(k => k.Key).ToDictionary(g => g.Key, g => g.Last().Value);
        foreach (var paramToRemove in _paramsToRemove)
        {
            allParams.Remove(paramToRemove);
        }

        return $"{_rawUrl}{allParams.ToQueryString()}";
    }

    public Dictionary<string, string> ParseQueryString(string url)
    {
        var toReturn = new Dictionary<string, string>();

        if (!TryGetParameterString(url, out var parameters)) return toReturn;
        
        var vps = Regex.Split(parameters, "&");
        foreach (var vp in vps)
        {
            AddPairFrom(toReturn, vp);
        }

        return toReturn;
    }
    
    private void AddPairFrom(Dictionary<string, string> toReturn, string vp)
    {
        // Splits at the first '=' only, so "a=b=c" gives key a and value "b=c". A pair without '='
        // keeps its key with an empty value, and a repeated key keeps its last value.
        var pair = vp.Split('=', 2);
        if (pair.Length == 2)
        {
            toReturn[pair[0]] = pair[1];
        }
        else
        {
            toReturn[pair[0]] = string.Empty;
        }
    }
    
    private string KeyToString(QueryStringKey key) => key.ToString().Replace('_', '-');

    private bool TryGetParameterString(string simplePath, [NotNullWhen(true)] out string? parameters)
    {
        var queryBegin = simplePath.IndexOf('?');
        
        if (queryBegin < 0)
        {
            _rawUrl = simplePath;
            parameters = null;
            return false;
        }
        
        // A trailing '?' with nothing after it counts as no query, and the '?' is left out of
        // _rawUrl.
        if (queryBegin >= simplePath.Length - 1)
        {
            _rawUrl = simplePath[..queryBegin];
            parameters = null;
            return false;
        }

        _rawUrl = simplePath[..queryBegin];
        parameters = simplePath[(queryBegin + 1)..];
        return true;
    }
}
