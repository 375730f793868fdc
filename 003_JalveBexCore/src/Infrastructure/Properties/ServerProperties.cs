using System;
using System.Linq.Expressions;

namespace JalveBex.Core.Infrastructure.Properties;

/// <summary>
/// Only Address is read, from jalvebex.server.address; it defaults when the key is missing or
/// empty.
/// </summary>
internal sealed class ServerProperties
{
    private const string ParameterPrefix = "jalvebex.server";
    
    public string Address { get; set; } = "localhost:8383";
    
    private ServerProperties() { } // private for static parser
    public static ServerProperties ParseLines(string[] lines)
    {
        var properties = new ServerProperties();
        
        if (lines == null)
            return properties;

        if (PropertiesProvider.TryGetValueForField(ParameterPrefix, lines,
                (Expression<Func<ServerProperties, string>>)(s => s.Address),
                out string address))
        {
            properties.Address = address;
        }
        
        return properties;
    }
}
