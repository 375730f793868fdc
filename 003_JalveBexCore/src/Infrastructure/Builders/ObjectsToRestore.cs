/*
 * Carries the containers and items chosen for restore, built through the nested builder. Each
 * setter replaces a whole set with a new HashSet of the given values, so duplicates collapse. A
 * null argument leaves the earlier set in place. Build hands over the builder's current sets, and
 * later setter calls create new sets, so they don't change an object already built.
 */
namespace JalveBex.Core.Infrastructure.Builders;

public class ObjectsToRestore<TContainer, TItem>
{
    /// <summary>
    /// The initializers are overwritten by the constructor.
    /// </summary>
    public HashSet<TContainer> IncludeInRestoreContainers { get; } = new();

    public HashSet<TItem> IncludeInRestoreItems { get; } = new();

    private ObjectsToRestore(HashSet<TContainer> includeInRestoreContainers, HashSet<TItem> includeInRestoreItems)
    {
        IncludeInRestoreContainers = includeInRestoreContainers;

        IncludeInRestoreItems = includeInRestoreItems;
    }

    public class ObjectsToRestoreBuilder
    {
        private HashSet<TContainer> _includeInRestoreContainers = new();

        private HashSet<TItem> _includeInRestoreItems = new();

        public ObjectsToRestoreBuilder() => Init();

        public ObjectsToRestore<TContainer, TItem> Build() => new ObjectsToRestore<TContainer, TItem>(_includeInRestoreContainers, _includeInRestoreItems);

        public ObjectsToRestoreBuilder SetIncludeInContainers(IEnumerable<TContainer> values)
        {
            if (values != null)
            {
                _includeInRestoreContainers = new HashSet<TContainer>(values);
            }

            return this;
        }

        /// <summary>
        /// ToEnumerable blocks the calling thread until the async sequence has been read to its
        /// end.
        /// </summary>
        public ObjectsToRestoreBuilder SetIncludeInContainers(IAsyncEnumerable<TContainer> values)
        {
            if (values != null)
            {
                _includeInRestoreContainers = new HashSet<TContainer>(values.ToEnumerable());
            }

            return this;
        }

        public ObjectsToRestoreBuilder SetIncludeInItems(in IEnumerable<TItem> values)
        {
            if (values != null)
            {
                _includeInRestoreItems = new HashSet<TItem>(values);
            }

            return this;
        }

        /// <summary>
        /// Reassigns the sets that the field initializers already created.
        /// </summary>
        private void Init()
        {
            _includeInRestoreContainers = new();

            _includeInRestoreItems = new();
        }
    }
}
