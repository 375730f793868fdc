/*
 * LINQ-style helpers for null-safe enumeration, lazy chunking and keeping a single element per
 * key.
 */
using System.Collections;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class EnumerableExtensions
{
    public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T>? source)
    {
        return source ?? Enumerable.Empty<T>();
    }

    public static IEnumerable<IEnumerable<T>> Buffer<T>(
        this IEnumerable<T> source, int count)
    {
        return Buffer(source.GetEnumerator(), count);
    }

    public static IEnumerable<T> RemoveDuplicatesGetMax<T, TKey, TOrder>(this IEnumerable<T> data,
        Func<T, TKey> keySelector,
        Func<T, TOrder> orderSelector)
    {
        // Keeps, for each key, the element with the largest order value. Groups come out in the
        // order their keys first appear.
        return from s in data.GroupBy(keySelector)
            select s.MaxBy(orderSelector);
    }

    public static IEnumerable<T> RemoveDuplicatesGetLast<T, TKey>(this IEnumerable<T> data,
        Func<T, TKey> keySelector)
    {
        // Keeps the last element in source order for each key.
        return from s in data.GroupBy(keySelector)
            select s.Last();
    }

    /// <summary>
    /// All chunks share one enumerator. Each chunk must be read fully and in order, or the next
    /// chunk starts at the wrong place.
    /// </summary>
    private static IEnumerable<IEnumerable<T>> Buffer<T>(
        IEnumerator<T> e, int count)
    {
        while (e.MoveNext())
            yield return Next<T>(e, count);
    }

    private static IEnumerable<T> Next<T>(
        IEnumerator<T> e, int count)
    {
        // Example with count 2 over a, b, c: yields [a,b], then [c]. A count of zero or less still
        // yields one-item chunks.
        do
        {
            yield return e.Current;
        } while (--count > 0 && e.MoveNext());
    }
}
