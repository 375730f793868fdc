/*
 * Wraps an async sequence so that its null items are skipped and an exception thrown while
 * advancing it either ends the sequence quietly or is rethrown. The predicate decides which: when
 * catchFunc returns true the exception propagates, and when it returns false enumeration simply
 * stops. The wrapped enumerator is disposed when the wrapper finishes or is abandoned.
 */
using System.Runtime.CompilerServices;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class AsyncHelper
{
    public static async IAsyncEnumerable<TResult> AsyncEnumerableWithTry<TResult>
    (IAsyncEnumerable<TResult> tryFunc,
        Func<Exception, bool> catchFunc,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var tryEnumerator = tryFunc.GetAsyncEnumerator(cancellationToken);

        while (true)
        {
            bool isCatched;
            var moveNext = true;

            var current = default(TResult);
            // Keeps advancing past null items, so a source of [a, null, b] yields a then b. It
            // stops on the first non-null item, at the end of the source, or when an exception is
            // thrown.
            do
            {
                // Try to enumerate the result, but catch any specified exception
                try
                {
                    moveNext = await tryEnumerator.MoveNextAsync();
                    current = moveNext ? tryEnumerator.Current : default;
                    isCatched = false;
                }
                catch (Exception e)
                {
                    isCatched = true;
                    if (catchFunc(e))
                        throw;
                }
            } while (!isCatched && current is null && moveNext);

            // A null item can only reach this point at the end of the source or after a swallowed
            // exception, so no null is ever yielded.
            if (isCatched || !moveNext || current is null)
                yield break;

            yield return current;
        }
    }
}
