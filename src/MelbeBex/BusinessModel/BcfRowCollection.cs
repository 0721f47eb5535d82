/*
 * Keeps a table's rows in order and announces each insert or removal. Insert and Remove change the
 * list at once, then Notify wraps the event in a closure and hands it to the data set, which
 * decides when it runs. Handlers therefore may see the list after later changes too.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelbeBex.BusinessModel
{
    public enum BcfRowCollectionChangeType
    {
        Add,
        Remove,
    }

    public class BcfRowCollectionChangedEventArgs : EventArgs
    {
        private readonly BcfRowCollectionChangeType actionField;
        private readonly BcfRow rowField;

        internal BcfRowCollectionChangedEventArgs(BcfRowCollectionChangeType action, BcfRow row)
        {
            this.actionField = action;
            this.rowField = row;
        }

        public BcfRowCollectionChangeType Action
        {
            get { return this.actionField; }
        }

        public BcfRow Row
        {
            get { return this.rowField; }
        }
    }

    /// <summary>
    /// Rows in order. A change is announced through <see cref="RowCollectionChanged"/> when the
    /// data set releases its events.
    /// </summary>
    public class BcfRowCollection : IEnumerable<BcfRow>
    {
        /// <summary>
        /// Used only to queue this collection's notifications.
        /// </summary>
        private readonly BcfDataSet dataSetField;
        private readonly List<BcfRow> rowsField = new List<BcfRow>();

        public event EventHandler<BcfRowCollectionChangedEventArgs> RowCollectionChanged;

        internal BcfRowCollection(BcfDataSet dataSet)
        {
            this.dataSetField = dataSet;
        }

        public int Count
        {
            get { return this.rowsField.Count; }
        }

        internal int IndexOf(BcfRow row)
        {
            return this.rowsField.IndexOf(row);
        }

        /// <summary>
        /// Inserts at the index, or at the end for -1.
        /// </summary>
        internal void Insert(int index, BcfRow row)
        {
            // An index of -1 means the end: with 3 rows, -1 becomes 3. Other negative indexes make
            // List.Insert throw before any notification is queued.
            this.rowsField.Insert(index == -1 ? this.rowsField.Count : index, row);
            this.Notify(BcfRowCollectionChangeType.Add, row);
        }

        /// <summary>
        /// Returns the index the row had.
        /// </summary>
        internal int Remove(BcfRow row)
        {
            int index = this.rowsField.IndexOf(row);
            // A row not in the list gives -1 here, so RemoveAt throws and nothing is announced.
            this.rowsField.RemoveAt(index);
            this.Notify(BcfRowCollectionChangeType.Remove, row);
            // The position before removal, so Insert at this index can put the row back in its old
            // place.
            return index;
        }

        private void Notify(BcfRowCollectionChangeType action, BcfRow row)
        {
            // The arguments are built now, so they hold this change's action and row.
            var e = new BcfRowCollectionChangedEventArgs(action, row);
            this.dataSetField.Notify(() =>
            {
                // The handler is read when the closure runs, so subscribers added before release
                // also get the event.
                var handler = this.RowCollectionChanged;
                if (handler != null)
                {
                    handler(this, e);
                }
            });
        }

        public IEnumerator<BcfRow> GetEnumerator()
        {
            return this.rowsField.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
