using System.Collections;

namespace JalveBex.Core.Infrastructure.Collections;

/// <summary>
/// A list that several stream stages share: every call takes one lock, and enumeration walks a
/// copy taken under that lock, so an entry added or removed while a caller enumerates does not
/// break the enumeration (the caller sees the list as it was when it started).
/// </summary>
public sealed class LockingList<T> : IEnumerable<T>
{
    private readonly object _lock = new();
    private readonly List<T> _items;

    public LockingList()
    {
        _items = new List<T>();
    }

    public LockingList(IEnumerable<T> items)
    {
        _items = new List<T>(items);
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _items.Count;
            }
        }
    }

    public void Add(T item)
    {
        lock (_lock)
        {
            _items.Add(item);
        }
    }

    /// <summary>
    /// Removes the first entry equal to item; false when there is none.
    /// </summary>
    public bool Remove(T item)
    {
        lock (_lock)
        {
            return _items.Remove(item);
        }
    }

    public IEnumerator<T> GetEnumerator()
    {
        T[] snapshot;
        lock (_lock)
        {
            snapshot = _items.ToArray();
        }

        return ((IEnumerable<T>)snapshot).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
