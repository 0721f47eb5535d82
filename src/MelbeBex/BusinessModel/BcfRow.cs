using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelbeBex.BusinessModel.UndoRedo;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// Carries what a row is built from; only a table creates one.
    /// </summary>
    public sealed class BcfRowBuilder
    {
        internal readonly BcfTable Table;

        internal BcfRowBuilder(BcfTable table)
        {
            this.Table = table;
        }
    }

    /// <summary>
    /// Rows changed in an open transaction are Added, Modified or Deleted; once committed they are
    /// Unchanged, which is the same state as Normal. A deleted row stays Deleted; a row not in a
    /// table is Detached.
    /// </summary>
    public enum BcfRowState
    {
        Detached,
        Unchanged,
        Normal = Unchanged,
        Added,
        Modified,
        Deleted,
    }

    /// <summary>
    /// A row of a table: a cell per column, a related row cell per relation in which the table is
    /// the child, and a related rows cell per relation in which it is the parent.
    /// </summary>
    public class BcfRow
    {
        private static int lastNumberField;

        private readonly int numberField = Interlocked.Increment(ref lastNumberField);
        private readonly BcfTable tableField;
        private readonly BcfCell[] cellsField;
        private readonly List<BcfRelatedRowCell> relatedRowCellsField;
        private readonly List<BcfRelatedRowsCell> relatedRowsCellsField;
        private readonly List<BcfValidatorCellContent> validationTagsField = new List<BcfValidatorCellContent>();
        private BcfRowState rowStateField = BcfRowState.Detached;

        public event EventHandler<BcfCellChangedEventArgs> CellChanged;

        protected internal BcfRow(BcfRowBuilder builder)
        {
            this.tableField = builder.Table;
            this.cellsField = this.tableField.Columns.Select(column => new BcfCell(this, column)).ToArray();
            this.relatedRowCellsField = this.tableField.ChildRelations.Select(relation => new BcfRelatedRowCell(this, relation)).ToList();
            this.relatedRowsCellsField = this.tableField.ParentRelations.Select(relation => new BcfRelatedRowsCell(this, relation)).ToList();
        }

        public BcfCell this[int index]
        {
            get { return this.cellsField[index]; }
        }

        public BcfCell this[string name]
        {
            get { return this.cellsField[this.tableField.Columns[name].Index]; }
        }

        internal BcfDataSet DataSet
        {
            get { return this.tableField.DataSet; }
        }

        /// <summary>
        /// True while the row is in its table's rows.
        /// </summary>
        internal bool IsAttached
        {
            get { return this.rowStateField != BcfRowState.Detached && this.rowStateField != BcfRowState.Deleted; }
        }

        public BcfTable GetTable()
        {
            return this.tableField;
        }

        public BcfRowState GetRowState()
        {
            return this.rowStateField;
        }

        internal void SetRowState(BcfRowState rowState)
        {
            this.rowStateField = rowState;
        }

        /// <summary>
        /// The row's number in creation order.
        /// </summary>
        public override int GetHashCode()
        {
            return this.numberField;
        }

        public BcfRelatedRowCell GetRelatedRowCell(string relationName)
        {
            return this.relatedRowCellsField.First(cell => cell.Relation.Name == relationName);
        }

        public BcfRelatedRowCell GetRelatedRowCell(BcfRelation relation)
        {
            return this.GetRelatedRowCell(relation.Name);
        }

        public BcfRelatedRowsCell GetRelatedRowsCell(string relationName)
        {
            return this.relatedRowsCellsField.First(cell => cell.Relation.Name == relationName);
        }

        public BcfRelatedRowsCell GetRelatedRowsCell(BcfRelation relation)
        {
            return this.GetRelatedRowsCell(relation.Name);
        }

        /// <summary>
        /// The validation results that tag the cell of the column.
        /// </summary>
        public IEnumerable<BcfValidatorCellContent> GetValidationTags(string columnName)
        {
            return this.validationTagsField.Where(content => content.ValidatorCell.Validator.Tags(columnName)).ToArray();
        }

        /// <summary>
        /// The validation results that tag a cell of this row.
        /// </summary>
        public IEnumerable<BcfValidatorCellContent> GetValidationTags()
        {
            return this.validationTagsField.ToArray();
        }

        internal List<BcfValidatorCellContent> ValidationTags
        {
            get { return this.validationTagsField; }
        }

        /// <summary>
        /// Deletes the row, and the child rows of each relation whose delete rule is Cascade; the
        /// children of the other relations are detached. A row not in its table is left alone.
        /// </summary>
        public void Delete()
        {
            if (this.IsAttached)
            {
                this.DataSet.Change(this.DeleteInternal);
            }
        }

        private void DeleteInternal()
        {
            foreach (BcfRelatedRowsCell rowsCell in this.relatedRowsCellsField)
            {
                foreach (BcfRow child in rowsCell.ChildRows.ToArray())
                {
                    if (rowsCell.Relation.DeleteRule == BcfRelationRule.Cascade)
                    {
                        if (child.IsAttached)
                        {
                            child.DeleteInternal();
                        }
                    }
                    else
                    {
                        child.GetRelatedRowCell(rowsCell.Relation).ParentRow = null;
                    }
                }
            }
            int rowIndex;
            int[] parentIndexes = this.Detach(BcfRowState.Deleted, out rowIndex);
            this.DataSet.Record(new BcfUndoRedoItemRemoveRow(this, rowIndex, parentIndexes));
        }

        /// <summary>
        /// Puts the row into its table's rows and then into its parents' child rows, at the given
        /// places (null, or -1 in the array: at the end).
        /// </summary>
        internal void Attach(int rowIndex, int[] parentIndexes)
        {
            this.DataSet.Touch(this);
            this.rowStateField = BcfRowState.Added;
            this.tableField.Rows.Insert(rowIndex, this);
            for (int i = 0; i < this.relatedRowCellsField.Count; i++)
            {
                BcfRow parentRow = this.relatedRowCellsField[i].ParentRow;
                if (parentRow != null)
                {
                    parentRow.GetRelatedRowsCell(this.relatedRowCellsField[i].Relation).ChildRows.Insert(parentIndexes == null ? -1 : parentIndexes[i], this);
                }
            }
        }

        /// <summary>
        /// Takes the row out of its parents' child rows and then out of its table's rows; returns
        /// the places it had in its parents' child rows.
        /// </summary>
        internal int[] Detach(BcfRowState rowState, out int rowIndex)
        {
            this.DataSet.Touch(this);
            var parentIndexes = this.relatedRowCellsField
                .Select(cell => cell.ParentRow == null ? -1 : cell.ParentRow.GetRelatedRowsCell(cell.Relation).ChildRows.Remove(this))
                .ToArray();
            rowIndex = this.tableField.Rows.Remove(this);
            this.rowStateField = rowState;
            return parentIndexes;
        }

        /// <summary>
        /// Marks an unchanged row as modified within the running change.
        /// </summary>
        internal void MarkModified()
        {
            this.DataSet.Touch(this);
            if (this.rowStateField == BcfRowState.Unchanged)
            {
                this.rowStateField = BcfRowState.Modified;
            }
        }

        internal void OnCellChanged(BcfCellChangedEventArgs e)
        {
            var handler = this.CellChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    public enum BcfCellChangeType
    {
        ValueChanged,
        ValidationChanged,
    }

    public class BcfCellChangedEventArgs : EventArgs
    {
        private readonly BcfCell cellField;
        private readonly BcfCellChangeType changeTypeField;

        internal BcfCellChangedEventArgs(BcfCell cell, BcfCellChangeType changeType)
        {
            this.cellField = cell;
            this.changeTypeField = changeType;
        }

        public BcfCell Cell
        {
            get { return this.cellField; }
        }

        public BcfCellChangeType ChangeType
        {
            get { return this.changeTypeField; }
        }
    }

    /// <summary>
    /// The value of one column in one row.
    /// </summary>
    public class BcfCell
    {
        private readonly BcfRow rowField;
        private readonly BcfColumn columnField;
        private object valueField;

        internal BcfCell(BcfRow row, BcfColumn column)
        {
            this.rowField = row;
            this.columnField = column;
            this.valueField = column.Behavior.DefaultValue;
        }

        public BcfRow Row
        {
            get { return this.rowField; }
        }

        public BcfColumn Column
        {
            get { return this.columnField; }
        }

        /// <summary>
        /// Setting throws a <see cref="BcfComputeException"/>, and changes nothing, for a column
        /// that can't be set, a value a constraint refuses, or a key another row has.
        /// </summary>
        public object Value
        {
            get
            {
                return this.valueField;
            }

            set
            {
                if (!this.columnField.Behavior.Setter.CanSet)
                {
                    throw BcfExceptionBuilder.CannotSet(this.columnField);
                }
                this.columnField.Behavior.CheckValue(this.columnField, value);
                if (!this.rowField.IsAttached)
                {
                    this.valueField = value;
                    return;
                }
                var primaryKey = this.columnField.Table.Behavior.PrimaryKey;
                if (primaryKey != null && primaryKey.Contains(this.columnField))
                {
                    primaryKey.CheckUnique(this.rowField, new Dictionary<BcfColumn, object> { { this.columnField, value } });
                }
                this.rowField.DataSet.Change(() =>
                {
                    var oldValue = this.valueField;
                    this.SetValueInternal(value);
                    this.rowField.DataSet.Record(new BcfUndoRedoItemSetValue(this, oldValue, value));
                });
            }
        }

        public bool ConvertedValueEquals(object value)
        {
            return Equals(this.valueField, value);
        }

        /// <summary>
        /// Sets the value of an attached row with its notification, recording nothing; a detached
        /// row just takes it.
        /// </summary>
        internal void SetValueInternal(object value)
        {
            this.valueField = value;
            if (this.rowField.IsAttached)
            {
                this.rowField.MarkModified();
                this.rowField.DataSet.Notify(() => this.rowField.OnCellChanged(new BcfCellChangedEventArgs(this, BcfCellChangeType.ValueChanged)));
            }
        }
    }
}
