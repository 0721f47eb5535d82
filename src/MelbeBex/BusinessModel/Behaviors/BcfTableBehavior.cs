using System.Collections.Generic;
using System.Linq;

namespace MelbeBex.BusinessModel.Behaviors
{
    /// <summary>
    /// A behaviour item of a table setup.
    /// </summary>
    public abstract class BcfTableBehaviorItemBase
    {
    }

    /// <summary>
    /// The columns whose values no two rows of the table may share.
    /// </summary>
    public sealed class BcfTablePrimaryKey : BcfTableBehaviorItemBase
    {
        private readonly string[] columnNamesField;
        private BcfTable tableField;

        public BcfTablePrimaryKey(string[] columnNames)
        {
            this.columnNamesField = columnNames;
        }

        internal BcfTable Table
        {
            set { this.tableField = value; }
        }

        /// <summary>
        /// The rows of the table whose key columns hold the given values, in key column order.
        /// </summary>
        public BcfRow[] Find(params object[] key)
        {
            return this.tableField.Rows.Where(row => this.HasKey(row, key)).ToArray();
        }

        internal bool Contains(BcfColumn column)
        {
            return this.columnNamesField.Contains(column.Name);
        }

        /// <summary>
        /// Throws when another row of the table has the key that the row would have with the
        /// given values in place of its own.
        /// </summary>
        internal void CheckUnique(BcfRow row, IDictionary<BcfColumn, object> values)
        {
            var key = this.columnNamesField.Select(name =>
            {
                var column = this.tableField.Columns[name];
                object value;
                return values.TryGetValue(column, out value) ? value : row[column.Index].Value;
            }).ToArray();
            if (this.Find(key).Any(other => other != row))
            {
                throw BcfExceptionBuilder.DuplicateKey(this.tableField);
            }
        }

        private bool HasKey(BcfRow row, object[] key)
        {
            for (int i = 0; i < this.columnNamesField.Length; i++)
            {
                if (!Equals(row[this.columnNamesField[i]].Value, key[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The behaviour items a table was built with.
    /// </summary>
    public sealed class BcfTableBehavior
    {
        private readonly BcfTablePrimaryKey primaryKeyField;
        private readonly BcfValidatorBase[] validatorsField;

        internal BcfTableBehavior(BcfTable table, IEnumerable<BcfTableBehaviorItemBase> items)
        {
            this.primaryKeyField = items.OfType<BcfTablePrimaryKey>().FirstOrDefault();
            if (this.primaryKeyField != null)
            {
                this.primaryKeyField.Table = table;
            }
            this.validatorsField = items.OfType<BcfValidatorBase>().ToArray();
        }

        /// <summary>
        /// The primary key, or null when the table has none.
        /// </summary>
        public BcfTablePrimaryKey PrimaryKey
        {
            get { return this.primaryKeyField; }
        }

        internal BcfValidatorBase[] Validators
        {
            get { return this.validatorsField; }
        }
    }
}
