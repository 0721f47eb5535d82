using MelbeBex.BusinessModel.UndoRedo;

namespace MelbeBex.BusinessModel
{
    public enum BcfRelationRule
    {
        None,
        Cascade,
    }

    /// <summary>
    /// Links rows of a parent table to rows of a child table by reference: a child row's
    /// <see cref="BcfRelatedRowCell"/> holds its parent, and the parent's
    /// <see cref="BcfRelatedRowsCell"/> lists its children. Both tables may be the same one.
    /// </summary>
    public class BcfRelation : IBcfModelObject
    {
        private readonly string nameField;
        private readonly BcfTable parentTableField;
        private readonly BcfTable childTableField;
        private readonly BcfRelationRule deleteRuleField;

        internal BcfRelation(string name, BcfTable parentTable, BcfTable childTable, BcfRelationRule deleteRule)
        {
            this.nameField = name;
            this.parentTableField = parentTable;
            this.childTableField = childTable;
            this.deleteRuleField = deleteRule;
        }

        public string Name
        {
            get { return this.nameField; }
        }

        public BcfTable ParentTable
        {
            get { return this.parentTableField; }
        }

        public BcfTable ChildTable
        {
            get { return this.childTableField; }
        }

        internal BcfRelationRule DeleteRule
        {
            get { return this.deleteRuleField; }
        }
    }

    /// <summary>
    /// The parent of a child row in one relation.
    /// </summary>
    public class BcfRelatedRowCell
    {
        private readonly BcfRow rowField;
        private readonly BcfRelation relationField;
        private BcfRow parentRowField;

        internal BcfRelatedRowCell(BcfRow row, BcfRelation relation)
        {
            this.rowField = row;
            this.relationField = relation;
        }

        public BcfRelation Relation
        {
            get { return this.relationField; }
        }

        /// <summary>
        /// Setting moves the row from the old parent's child rows to the end of the new parent's.
        /// </summary>
        public BcfRow ParentRow
        {
            get
            {
                return this.parentRowField;
            }

            set
            {
                if (value == this.parentRowField)
                {
                    return;
                }
                this.rowField.DataSet.Change(() =>
                {
                    var oldParentRow = this.parentRowField;
                    int oldIndex = this.SetParentRowInternal(value, -1);
                    int newIndex = value != null && this.rowField.IsAttached ? this.ChildRowsOf(value).IndexOf(this.rowField) : -1;
                    this.rowField.DataSet.Record(new BcfUndoRedoItemSetParentRow(this, oldParentRow, oldIndex, value, newIndex));
                });
            }
        }

        /// <summary>
        /// Sets the parent, recording nothing; an attached row moves between the child rows, into
        /// the given place of the new parent's (-1: at the end). Returns the place it had in the
        /// old parent's child rows.
        /// </summary>
        internal int SetParentRowInternal(BcfRow parentRow, int index)
        {
            int oldIndex = -1;
            if (this.rowField.IsAttached)
            {
                this.rowField.MarkModified();
                if (this.parentRowField != null)
                {
                    oldIndex = this.ChildRowsOf(this.parentRowField).Remove(this.rowField);
                }
                if (parentRow != null)
                {
                    this.ChildRowsOf(parentRow).Insert(index, this.rowField);
                }
            }
            this.parentRowField = parentRow;
            return oldIndex;
        }

        private BcfRowCollection ChildRowsOf(BcfRow parentRow)
        {
            return parentRow.GetRelatedRowsCell(this.relationField).ChildRows;
        }
    }

    /// <summary>
    /// The children of a parent row in one relation, in the order they were attached.
    /// </summary>
    public class BcfRelatedRowsCell
    {
        private readonly BcfRow rowField;
        private readonly BcfRelation relationField;
        private readonly BcfRowCollection childRowsField;

        internal BcfRelatedRowsCell(BcfRow row, BcfRelation relation)
        {
            this.rowField = row;
            this.relationField = relation;
            this.childRowsField = new BcfRowCollection(row.GetTable().DataSet);
        }

        public BcfRelation Relation
        {
            get { return this.relationField; }
        }

        public BcfRowCollection ChildRows
        {
            get { return this.childRowsField; }
        }

        /// <summary>
        /// Makes this cell's row the parent of the given row.
        /// </summary>
        public void AddChildRow(BcfRow row)
        {
            row.GetRelatedRowCell(this.relationField).ParentRow = this.rowField;
        }
    }
}
