/*
 * Parses a "start-stop" range string into a start offset and a byte count, both kept within a
 * total size. It also builds the Content-Range header that matches a chosen slice.
 */
using System;
using System.Net.Http.Headers;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class ExpectedRangeHelper
{
	public const int MaxChunkSize = 2097152; // 2 MB

	public static (int start, int size) Parse(string value, int maxSize)
    {    
	    if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException("Missing value");

	    var parts = value.Split('-');
		
		if (parts.Length < 1 || parts.Length > 2 || !int.TryParse(parts[0], out var start) || start > maxSize)
			throw new ArgumentException($"Incorrect range '{value}'");

		var stop = 0;
		if (parts.Length == 2 && !string.IsNullOrEmpty(parts[1]) && !int.TryParse(parts[1], out stop))
			throw new ArgumentException($"Incorrect range '{value}'");

		// A missing or empty stop leaves stop at 0, and an explicit "0" does the same, so the
		// range is open-ended and reads up to 2 MB from start. With maxSize 5000000, "0-" gives
		// (0, 2097152) and "4000000-" gives (4000000, 1000000).
		if (stop == 0)
		{
			if (start + MaxChunkSize > maxSize)
				return (start, maxSize - start);

			if (MaxChunkSize <= maxSize)
				return (start, MaxChunkSize);

			return (start, maxSize);
		}
			

		if (start > stop)
			throw new ArgumentException($"Incorrect range '{value}'");

		// Stop is inclusive, so "10-19" gives a count of 10.
		var count = stop - start + 1;

		if (count <= maxSize)
			return (start, count);

		return (start, maxSize);
    }


    public static ContentRangeHeaderValue GenerateContentRangeHeaderValue(int offset, int count, int size)
    {
	    // The header's end position is inclusive, hence offset + count - 1.
	    return new ContentRangeHeaderValue(offset, offset + count - 1, size);
    }
}
