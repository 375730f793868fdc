/*
 * Checks the key=value line parsing used by ServerProperties and LogsProperties. Both are handed
 * the same raw lines and each reads only its own keys. The tests fix which lines count, which
 * value wins when a key repeats, and that an unreadable value throws instead of falling back to
 * the default.
 */
using JalveBex.Core.Infrastructure.Properties;
using Xunit;

namespace JalveBex.Tests;

public class PropertiesProviderTests
{
    [Fact]
    public void Parses_jalvebex_properties_lines_and_keeps_defaults_for_absent_keys()
    {
        // The lines cover several rules in one pass. A comment line is skipped. A key in upper
        // case still matches. An empty value keeps the default path. When the address appears
        // twice, the first value wins.
        var lines = new[]
        {
            "# comment",
            "jalvebex.server.address=127.0.0.1:9443",
            "JALVEBEX.LOGS.LEVEL=debug",
            "jalvebex.logs.filecount=7",
            "jalvebex.logs.path=",
            "jalvebex.server.address=ignored:1",
        };

        var server = ServerProperties.ParseLines(lines);
        var logs = LogsProperties.ParseLines(lines);

        Assert.Equal("127.0.0.1:9443", server.Address);
        Assert.Equal(LogsProperties.LogLevel.DEBUG, logs.Level);
        Assert.Equal(7, logs.FileCount);
        Assert.Equal("../logs/jalvebex", logs.Path);
        // No filesize line is given, so this is the default limit of 100 MiB.
        Assert.Equal(104_857_600, logs.FileSizeLimit);
    }

    [Fact]
    public void A_value_with_spaces_around_the_equals_sign_is_not_read()
    {
        var server = ServerProperties.ParseLines(new[] { "jalvebex.server.address = other:1" });

        // localhost:8383 is the default address, so the line with spaces around '=' matched no
        // key.
        Assert.Equal("localhost:8383", server.Address);
    }

    [Fact]
    public void A_value_that_does_not_parse_throws()
    {
        Assert.ThrowsAny<FormatException>(() => LogsProperties.ParseLines(new[] { "jalvebex.logs.filecount=many" }));
    }
}
