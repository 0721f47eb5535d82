using System.Collections.Generic;
using MelbeBex.BusinessModel.Behaviors;

namespace MelbeBex.BusinessModel.Design
{
    /// <summary>
    /// The schema of a data set: its tables, their columns, the relations between them, and the
    /// behaviour items of each level. A <see cref="BcfDataSet"/> is built from it; the behaviour
    /// items belong to the data set built from them.
    /// </summary>
    public class BcfDataSetSetup
    {
        private readonly List<BcfDataSetBehaviorItemBase> behaviorItemsField = new List<BcfDataSetBehaviorItemBase>();
        private readonly List<BcfTableSetup> tablesField = new List<BcfTableSetup>();
        private readonly List<BcfRelationSetup> relationsField = new List<BcfRelationSetup>();

        /// <summary>
        /// The name says which schema this is to a reader; the data set does not keep it.
        /// </summary>
        public BcfDataSetSetup(string name)
        {
        }

        public List<BcfDataSetBehaviorItemBase> BehaviorItems
        {
            get { return this.behaviorItemsField; }
        }

        internal List<BcfTableSetup> Tables
        {
            get { return this.tablesField; }
        }

        internal List<BcfRelationSetup> Relations
        {
            get { return this.relationsField; }
        }

        public BcfTableSetup AddTable(string name)
        {
            var tableSetup = new BcfTableSetup(name);
            this.tablesField.Add(tableSetup);
            return tableSetup;
        }

        /// <summary>
        /// Rows are linked by reference, not by key columns, so the update rule has nothing to
        /// cascade; the delete rule decides whether deleting a parent deletes or detaches its
        /// children.
        /// </summary>
        public void AddRelation(string name, BcfTableSetup parentTableSetup, BcfTableSetup childTableSetup, BcfRelationRule updateRule, BcfRelationRule deleteRule)
        {
            this.relationsField.Add(new BcfRelationSetup(name, parentTableSetup, childTableSetup, deleteRule));
        }
    }

    public sealed class BcfTableSetup
    {
        private readonly string nameField;
        private readonly List<BcfTableBehaviorItemBase> behaviorItemsField = new List<BcfTableBehaviorItemBase>();
        private readonly List<BcfColumnSetup> columnsField = new List<BcfColumnSetup>();

        internal BcfTableSetup(string name)
        {
            this.nameField = name;
        }

        public string Name
        {
            get { return this.nameField; }
        }

        /// <summary>
        /// A primary key and the validators of the table.
        /// </summary>
        public List<BcfTableBehaviorItemBase> BehaviorItems
        {
            get { return this.behaviorItemsField; }
        }

        internal List<BcfColumnSetup> Columns
        {
            get { return this.columnsField; }
        }

        public BcfColumnSetup AddColumn(string name)
        {
            var columnSetup = new BcfColumnSetup(name);
            this.columnsField.Add(columnSetup);
            return columnSetup;
        }
    }

    public sealed class BcfColumnSetup
    {
        private readonly string nameField;
        private readonly List<BcfColumnBehaviorItemBase> behaviorItemsField = new List<BcfColumnBehaviorItemBase>();

        internal BcfColumnSetup(string name)
        {
            this.nameField = name;
        }

        public string Name
        {
            get { return this.nameField; }
        }

        /// <summary>
        /// The type, setter, constraints and default value source of the column.
        /// </summary>
        public List<BcfColumnBehaviorItemBase> BehaviorItems
        {
            get { return this.behaviorItemsField; }
        }
    }

    internal sealed class BcfRelationSetup
    {
        internal readonly string Name;
        internal readonly BcfTableSetup ParentTableSetup;
        internal readonly BcfTableSetup ChildTableSetup;
        internal readonly BcfRelationRule DeleteRule;

        internal BcfRelationSetup(string name, BcfTableSetup parentTableSetup, BcfTableSetup childTableSetup, BcfRelationRule deleteRule)
        {
            this.Name = name;
            this.ParentTableSetup = parentTableSetup;
            this.ChildTableSetup = childTableSetup;
            this.DeleteRule = deleteRule;
        }
    }
}
