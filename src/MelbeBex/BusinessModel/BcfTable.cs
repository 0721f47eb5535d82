using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelbeBex.BusinessModel.Behaviors;
using MelbeBex.BusinessModel.Design;
using MelbeBex.BusinessModel.UndoRedo;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// Carries what a table is built from; only the data set creates one.
    /// </summary>
    public sealed class BcfTableBuilder
    {
        internal readonly BcfDataSet DataSet;
        internal readonly BcfTableSetup TableSetup;

        internal BcfTableBuilder(BcfDataSet dataSet, BcfTableSetup tableSetup)
        {
            this.DataSet = dataSet;
            this.TableSetup = tableSetup;
        }
    }

    /// <summary>
    /// A table of a <see cref="BcfDataSet"/>: its columns, its rows, and the relations in which it
    /// is the parent.
    /// </summary>
    public class BcfTable : IBcfModelObject
    {
        private readonly string nameField;
        private readonly BcfDataSet dataSetField;
        private readonly BcfModelObjectCollection<BcfColumn> columnsField = new BcfModelObjectCollection<BcfColumn>();
        private readonly BcfModelObjectCollection<BcfRelation> parentRelationsField = new BcfModelObjectCollection<BcfRelation>();
        private readonly List<BcfRelation> childRelationsField = new List<BcfRelation>();
        private readonly BcfRowCollection rowsField;
        private readonly BcfTableBehavior behaviorField;

        public BcfTable(BcfTableBuilder builder)
        {
            this.nameField = builder.TableSetup.Name;
            this.dataSetField = builder.DataSet;
            foreach (BcfColumnSetup columnSetup in builder.TableSetup.Columns)
            {
                this.columnsField.Add(new BcfColumn(this, columnSetup, this.columnsField.Count));
            }
            this.rowsField = new BcfRowCollection(this.dataSetField);
            this.behaviorField = new BcfTableBehavior(this, builder.TableSetup.BehaviorItems);
        }

        public string Name
        {
            get { return this.nameField; }
        }

        public BcfDataSet DataSet
        {
            get { return this.dataSetField; }
        }

        public BcfModelObjectCollection<BcfColumn> Columns
        {
            get { return this.columnsField; }
        }

        /// <summary>
        /// The relations in which this table is the parent.
        /// </summary>
        public BcfModelObjectCollection<BcfRelation> ParentRelations
        {
            get { return this.parentRelationsField; }
        }

        /// <summary>
        /// The relations in which this table is the child.
        /// </summary>
        internal List<BcfRelation> ChildRelations
        {
            get { return this.childRelationsField; }
        }

        /// <summary>
        /// The rows of the table that are not deleted, in the order they were added.
        /// </summary>
        public BcfRowCollection Rows
        {
            get { return this.rowsField; }
        }

        public BcfTableBehavior Behavior
        {
            get { return this.behaviorField; }
        }

        /// <summary>
        /// Adds a row that starts with the columns' default values, then the given initial values
        /// (the column setters do not stop these). A value a constraint refuses, or a key another
        /// row has, throws a <see cref="BcfComputeException"/> and adds nothing.
        /// </summary>
        public BcfRow AddNewRow(Dictionary<string, object> initialValues)
        {
            BcfRow row = this.CreateNewRow();
            var values = (initialValues ?? new Dictionary<string, object>()).ToDictionary(pair => this.Columns[pair.Key], pair => pair.Value);
            foreach (BcfColumn column in this.Columns)
            {
                object value;
                column.Behavior.CheckValue(column, values.TryGetValue(column, out value) ? value : row[column.Index].Value);
            }
            if (this.Behavior.PrimaryKey != null)
            {
                this.Behavior.PrimaryKey.CheckUnique(row, values);
            }
            foreach (KeyValuePair<BcfColumn, object> pair in values)
            {
                row[pair.Key.Index].SetValueInternal(pair.Value);
            }
            this.DataSet.Change(() =>
            {
                row.Attach(this.Rows.Count, null);
                this.DataSet.Record(new BcfUndoRedoItemAddRow(row, this.Rows.Count - 1));
            });
            return row;
        }

        /// <summary>
        /// A row of this table with its default values that is not in the table (Detached).
        /// </summary>
        public BcfRow CreateNewRow()
        {
            return this.CreateRowInternal(new BcfRowBuilder(this));
        }

        internal virtual BcfRow CreateRowInternal(BcfRowBuilder builder)
        {
            return new BcfRow(builder);
        }
    }

    /// <summary>
    /// A table whose rows are of a type of their own.
    /// </summary>
    public abstract class BcfTable<TRow> : BcfTable, IEnumerable<TRow>
        where TRow : BcfRow
    {
        protected BcfTable(BcfTableBuilder builder)
            : base(builder)
        {
        }

        protected abstract TRow CreateRow(BcfRowBuilder builder);

        internal sealed override BcfRow CreateRowInternal(BcfRowBuilder builder)
        {
            return this.CreateRow(builder);
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return this.Rows.Cast<TRow>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// A column of a table, with its behaviour.
    /// </summary>
    public class BcfColumn : IBcfModelObject
    {
        private readonly BcfTable tableField;
        private readonly string nameField;
        private readonly int indexField;
        private readonly BcfColumnBehavior behaviorField;

        internal BcfColumn(BcfTable table, BcfColumnSetup columnSetup, int index)
        {
            this.tableField = table;
            this.nameField = columnSetup.Name;
            this.indexField = index;
            this.behaviorField = new BcfColumnBehavior(columnSetup.BehaviorItems);
        }

        public string Name
        {
            get { return this.nameField; }
        }

        public int Index
        {
            get { return this.indexField; }
        }

        public BcfTable Table
        {
            get { return this.tableField; }
        }

        public BcfColumnBehavior Behavior
        {
            get { return this.behaviorField; }
        }
    }
}
