// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Collections;

namespace Microsoft.Graph
{
    /// <summary>One page of a collection response.</summary>
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }

        /// <summary>The other members of the response, e.g. <c>@odata.deltaLink</c>.</summary>
        IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>A list of items (the response's <c>value</c> array) with the rest of the response in <see cref="AdditionalData"/>.</summary>
    public class CollectionPage<T> : ICollectionPage<T>
    {
        public CollectionPage()
        {
            CurrentPage = new List<T>();
        }

        public CollectionPage(IList<T> currentPage)
        {
            CurrentPage = currentPage ?? new List<T>();
        }

        public IList<T> CurrentPage { get; private set; }

        public IDictionary<string, object> AdditionalData { get; set; }

        public int Count => CurrentPage.Count;

        public bool IsReadOnly => CurrentPage.IsReadOnly;

        public T this[int index]
        {
            get => CurrentPage[index];
            set => CurrentPage[index] = value;
        }

        public int IndexOf(T item) => CurrentPage.IndexOf(item);

        public void Insert(int index, T item) => CurrentPage.Insert(index, item);

        public void RemoveAt(int index) => CurrentPage.RemoveAt(index);

        public void Add(T item) => CurrentPage.Add(item);

        public void Clear() => CurrentPage.Clear();

        public bool Contains(T item) => CurrentPage.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => CurrentPage.CopyTo(array, arrayIndex);

        public bool Remove(T item) => CurrentPage.Remove(item);

        public IEnumerator<T> GetEnumerator() => CurrentPage.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
