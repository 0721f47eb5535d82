/*
 * Keeps model objects both in a list, for order of addition, and in a dictionary keyed by name,
 * for lookup. Add and Remove change both together so the two stay in step. The read-only class
 * wraps one of these collections by reference and forwards every call to it.
 */
using System.Collections;
using System.Collections.Generic;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// Model objects in the order they were added, also reachable by name.
    /// </summary>
    public class BcfModelObjectCollection<T> : IEnumerable<T>
        where T : IBcfModelObject
    {
        private readonly List<T> itemsField = new List<T>();
        private readonly Dictionary<string, T> itemsByNameField = new Dictionary<string, T>();

        public BcfModelObjectCollection()
        {
        }

        /// <summary>
        /// Items are added in array order. A duplicate name throws partway, after the earlier items
        /// are already held.
        /// </summary>
        public BcfModelObjectCollection(T[] items)
        {
            foreach (T item in items)
            {
                this.Add(item);
            }
        }

        public int Count
        {
            get { return this.itemsField.Count; }
        }

        /// <summary>
        /// Throws a KeyNotFoundException for an unknown name.
        /// </summary>
        public T this[string name]
        {
            get { return this.itemsByNameField[name]; }
        }

        /// <summary>
        /// Throws an ArgumentException when an item of the same name is already held.
        /// </summary>
        public void Add(T item)
        {
            // The dictionary is filled first, so a duplicate name throws before the list changes
            // and the two stay in step.
            this.itemsByNameField.Add(item.Name, item);
            this.itemsField.Add(item);
        }

        public void Remove(T item)
        {
            // Removal goes by name in the dictionary and by equality in the list. An item that
            // isn't held leaves both unchanged.
            this.itemsByNameField.Remove(item.Name);
            this.itemsField.Remove(item);
        }

        public bool Contains(string name)
        {
            return this.itemsByNameField.ContainsKey(name);
        }

        public bool Contains(T item)
        {
            return this.itemsField.Contains(item);
        }

        public bool TryGetValue(string name, out T item)
        {
            return this.itemsByNameField.TryGetValue(name, out item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumeration follows the order of addition. Adding or removing while enumerating
            // makes the list enumerator throw InvalidOperationException.
            return this.itemsField.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// A read-only face of a <see cref="BcfModelObjectCollection{T}"/>; it follows the wrapped
    /// collection.
    /// </summary>
    public class BcfReadOnlyModelObjectCollection<T> : IEnumerable<T>
        where T : IBcfModelObject
    {
        private readonly BcfModelObjectCollection<T> innerCollectionField;

        public BcfReadOnlyModelObjectCollection(BcfModelObjectCollection<T> innerCollection)
        {
            // Only the reference is kept, so items added to or removed from the inner collection
            // later show through this view.
            this.innerCollectionField = innerCollection;
        }

        public T this[string name]
        {
            get { return this.innerCollectionField[name]; }
        }

        public bool ContainsKey(string name)
        {
            return this.innerCollectionField.Contains(name);
        }

        public bool TryGetValue(string name, out T item)
        {
            return this.innerCollectionField.TryGetValue(name, out item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.innerCollectionField.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
