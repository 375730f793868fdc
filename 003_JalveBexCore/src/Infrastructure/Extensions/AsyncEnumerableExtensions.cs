/*
 * Async stream helpers that split a stream into fixed-size lists and wrap enumeration with
 * end-of-stream and error callbacks. The public Buffer checks its arguments at once and then hands
 * off to the internal iterator overload, which does the chunking and honours a cancellation token.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class AsyncEnumerableExtensions
{

    public static IAsyncEnumerable<IList<TSource>> Buffer<TSource>(
        this IAsyncEnumerable<TSource> source,
        int count)
    {
        // The checks run when Buffer is called, not at first enumeration, because this overload is
        // not an iterator itself.
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        return source.Buffer(count, default);
    }

    /// <summary>
    /// Ends quietly instead of rethrowing: an exception from MoveNextAsync, including a
    /// cancellation through the token, goes to whenThrow and the stream simply stops.
    /// </summary>
    public static async IAsyncEnumerable<TResult> ForeachExtension<TResult>(
        this IAsyncEnumerable<TResult> source,
        Action? whenFinish = null,
        Action<Exception>? whenThrow = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var enumerator = source.GetAsyncEnumerator(cancellationToken);

        bool status = false;
        Exception exception = null;
        while (true)
        {
            // Only MoveNextAsync sits in the try, because C# cannot yield inside a try that has a
            // catch clause.
            try
            {
                status = await enumerator.MoveNextAsync();

            }
            catch (Exception e)
            {
                exception = e;
            }

            if (exception != null)
            {
                await enumerator.DisposeAsync();
                whenThrow?.Invoke(exception);
                yield break;
            }

            if (status)
            {
                yield return enumerator.Current;
                continue;
            }
            else
            {
                await enumerator.DisposeAsync();
                whenFinish?.Invoke();
                yield break;
            }
        }
    }

    /// <summary>
    /// Example with count 2 over a, b, c, d, e: yields [a,b], [c,d], then [e]. An empty source
    /// yields nothing.
    /// </summary>
    internal static async IAsyncEnumerable<IList<TSource>> Buffer<TSource>(
        this IAsyncEnumerable<TSource> source,
        int count,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        List<TSource>? buffer = null;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            buffer ??= new List<TSource>(count);

            buffer.Add(item);

            if (buffer.Count == count)
            {
                yield return buffer;
                // Clearing the reference makes the next item start a fresh list, so a list already
                // handed to the consumer is never changed afterwards.
                buffer = null;
            }
        }

        if (buffer?.Count > 0)
        {
            yield return buffer;
        }
    }
}
