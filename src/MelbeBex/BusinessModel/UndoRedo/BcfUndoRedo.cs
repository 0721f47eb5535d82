using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelbeBex.BusinessModel.UndoRedo
{
    /// <summary>
    /// One change recorded by a transaction, which it can take back and make again.
    /// </summary>
    public interface IBcfUndoRedoItem
    {
        void Undo();

        void Redo();
    }

    /// <summary>
    /// The items of a transaction in the order they were recorded.
    /// </summary>
    public class BcfUndoRedoCollection
    {
        private readonly List<IBcfUndoRedoItem> itemsField = new List<IBcfUndoRedoItem>();

        public ReadOnlyCollection<IBcfUndoRedoItem> Items
        {
            get { return this.itemsField.AsReadOnly(); }
        }

        internal void Add(IBcfUndoRedoItem item)
        {
            this.itemsField.Add(item);
        }
    }

    /// <summary>
    /// A value set on a cell of a row that exists.
    /// </summary>
    public class BcfUndoRedoItemSetValue : IBcfUndoRedoItem
    {
        private readonly BcfCell cellField;
        private readonly object oldValueField;
        private readonly object newValueField;

        internal BcfUndoRedoItemSetValue(BcfCell cell, object oldValue, object newValue)
        {
            this.cellField = cell;
            this.oldValueField = oldValue;
            this.newValueField = newValue;
        }

        public BcfCell Cell
        {
            get { return this.cellField; }
        }

        public object OldValue
        {
            get { return this.oldValueField; }
        }

        public object NewValue
        {
            get { return this.newValueField; }
        }

        public void Undo()
        {
            this.cellField.SetValueInternal(this.oldValueField);
        }

        public void Redo()
        {
            this.cellField.SetValueInternal(this.newValueField);
        }
    }

    /// <summary>
    /// A row added to its table, with the values it started with.
    /// </summary>
    public class BcfUndoRedoItemAddRow : IBcfUndoRedoItem
    {
        private readonly BcfRow rowField;
        private readonly int rowIndexField;

        internal BcfUndoRedoItemAddRow(BcfRow row, int rowIndex)
        {
            this.rowField = row;
            this.rowIndexField = rowIndex;
        }

        public void Undo()
        {
            int rowIndex;
            this.rowField.Detach(BcfRowState.Detached, out rowIndex);
        }

        public void Redo()
        {
            this.rowField.Attach(this.rowIndexField, null);
        }
    }

    /// <summary>
    /// A row deleted from its table, with the places it had in its table and its parents.
    /// </summary>
    public class BcfUndoRedoItemRemoveRow : IBcfUndoRedoItem
    {
        private readonly BcfRow rowField;
        private readonly int rowIndexField;
        private readonly int[] parentIndexesField;

        internal BcfUndoRedoItemRemoveRow(BcfRow row, int rowIndex, int[] parentIndexes)
        {
            this.rowField = row;
            this.rowIndexField = rowIndex;
            this.parentIndexesField = parentIndexes;
        }

        public void Undo()
        {
            this.rowField.Attach(this.rowIndexField, this.parentIndexesField);
        }

        public void Redo()
        {
            int rowIndex;
            this.rowField.Detach(BcfRowState.Deleted, out rowIndex);
        }
    }

    /// <summary>
    /// A child row's parent changed, with the places the row had among each parent's children.
    /// </summary>
    public class BcfUndoRedoItemSetParentRow : IBcfUndoRedoItem
    {
        private readonly BcfRelatedRowCell cellField;
        private readonly BcfRow oldParentRowField;
        private readonly int oldIndexField;
        private readonly BcfRow newParentRowField;
        private readonly int newIndexField;

        internal BcfUndoRedoItemSetParentRow(BcfRelatedRowCell cell, BcfRow oldParentRow, int oldIndex, BcfRow newParentRow, int newIndex)
        {
            this.cellField = cell;
            this.oldParentRowField = oldParentRow;
            this.oldIndexField = oldIndex;
            this.newParentRowField = newParentRow;
            this.newIndexField = newIndex;
        }

        public void Undo()
        {
            this.cellField.SetParentRowInternal(this.oldParentRowField, this.oldIndexField);
        }

        public void Redo()
        {
            this.cellField.SetParentRowInternal(this.newParentRowField, this.newIndexField);
        }
    }
}
