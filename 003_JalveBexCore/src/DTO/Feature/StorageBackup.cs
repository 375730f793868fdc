using System;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StorageProviders;

namespace JalveBex.Core.DTO.Feature
{
    /// <summary>
    /// Pairs a Microsoft 365 item with the change action and the storage object that holds its
    /// data, so both travel together to storage.
    /// </summary>
    public class StorageBackup<T>: IStorableObject
    {
        /// <summary>
        /// Represents the storable object
        /// </summary>
        public T Item { get; }

        /// <summary>
        /// Represents the type of action that involves this item on storage
        /// </summary>
        public Office365ChangeType Action { get; }

        /// <summary>
        /// Represents the object store (it can be a temporal file as well)
        /// </summary>
        public IStorageObject? StorageObject { get; set; }
        /// <summary>
        /// Set by callers after construction; the constructor leaves it at zero.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// The parameter is non-nullable, yet the property is nullable and settable, so it may be
        /// cleared later.
        /// </summary>
        public StorageBackup(T item, Office365ChangeType action, IStorageObject storageObject)
        {
            Item = item;
            Action = action;
            StorageObject = storageObject;
        }
    }
}
