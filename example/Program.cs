/*
 * Builds a two-table shop data set, fills it, and shows it in a form whose grids follow a
 * hierarchical view manager. CreateDataSet defines Customer and Order columns, the CustomerOrders
 * relation and an order validator, then adds three customers with their orders inside one
 * transaction. CreateForm binds one grid to the customers, one to the current customer's orders
 * and one to the validator results, and wires Back and Forward buttons to the manager's
 * navigation. The manager is disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;
using MelbeBex.BusinessModel.Design;

namespace MelbeBex.ViewModel.Forms.Example
{
    /// <summary>
    /// An order's amount must be positive.
    /// </summary>
    internal sealed class PositiveAmountValidator : BcfValidatorBase
    {
        public PositiveAmountValidator()
            : base("Amount")
        {
        }

        protected override BcfValidatorMessage Validate(BcfRow row)
        {
            // The cast relies on the column's int type and not-null constraint; null means valid.
            // For example, Ben's "Pie" with amount 0 yields "the amount of Pie must be positive".
            return (int)row["Amount"].Value > 0 ? null : new BcfValidatorMessage("the amount of {0} must be positive", row["Item"].Value);
        }
    }

    internal sealed class ShopSource : BcfBindingSource
    {
        public ShopSource(BcfBindingSourceBuilder builder)
            : base(builder)
        {
        }
    }

    /// <summary>
    /// The customers at the root, the orders of the current customer in a branch.
    /// </summary>
    internal sealed class ShopViewManager : BcfHierarchicalViewManager
    {
        public ShopViewManager(BcfDataSet dataSet)
            : base(dataSet)
        {
            // The branch source depends on this root source, so the root is created first and
            // passed in.
            var customers = this.AddRootBindingSource("Customers", "Customer", builder => new ShopSource(builder));
            this.AddBranchBindingSource("CustomerOrders", customers, "CustomerOrders", builder => new ShopSource(builder));
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(CreateForm(new ShopViewManager(CreateDataSet())));
        }

        private static BcfDataSet CreateDataSet()
        {
            var setup = new BcfDataSetSetup("Shop");
            var customers = setup.AddTable("Customer");
            AddColumn<string>(customers, "Name");
            AddColumn<string>(customers, "City");
            var orders = setup.AddTable("Order");
            AddColumn<string>(orders, "Item");
            // Amount also gets a default value source, since a cell starts from its column's
            // default value.
            AddColumn<int>(orders, "Amount").BehaviorItems.Add(new BcfColumnDefaultValueSource<int>());
            orders.BehaviorItems.Add(new PositiveAmountValidator());
            // Both rules are Cascade, so deleting a customer also deletes its orders.
            setup.AddRelation("CustomerOrders", customers, orders, BcfRelationRule.Cascade, BcfRelationRule.Cascade);

            var dataSet = new BcfDataSet(setup);
            // The explicit transaction groups all the adds below into one commit. Without it, each
            // row add or parent change would open and commit its own implicit transaction.
            var transaction = dataSet.BeginTransaction();
            AddCustomer(dataSet, "Anna", "Oslo", "Tea", 2, "Jam", 1);
            AddCustomer(dataSet, "Ben", "Rome", "Pie", 0);
            AddCustomer(dataSet, "Carl", "Lima", "Cake", 3, "Milk", 4, "Rice", 1);
            transaction.Commit();
            return dataSet;
        }

        private static BcfColumnSetup AddColumn<T>(BcfTableSetup table, string name)
        {
            var column = table.AddColumn(name);
            column.BehaviorItems.Add(new BcfColumnType(typeof(T)));
            column.BehaviorItems.Add(new BcfColumnTypeConstraint<T>());
            column.BehaviorItems.Add(new BcfColumnNotNullConstraint());
            column.BehaviorItems.Add(new BcfColumnValueSetter());
            return column;
        }

        /// <summary>
        /// Adds a customer with its orders, given as item and amount pairs.
        /// </summary>
        private static void AddCustomer(BcfDataSet dataSet, string name, string city, params object[] orders)
        {
            var customer = dataSet.Tables["Customer"].AddNewRow(new Dictionary<string, object> { { "Name", name }, { "City", city } });
            // Orders come as item and amount pairs, so the count must be even. Carl's six values
            // give three orders. An odd count makes orders[i + 1] throw IndexOutOfRangeException.
            for (int i = 0; i < orders.Length; i += 2)
            {
                var order = dataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Item", orders[i] }, { "Amount", orders[i + 1] } });
                // Setting the order's parent appends it to the end of the customer's child rows,
                // in the order the pairs are given.
                customer.GetRelatedRowsCell("CustomerOrders").AddChildRow(order);
            }
        }

        private static Form CreateForm(ShopViewManager manager)
        {
            var back = new Button { Text = "Back" };
            var forward = new Button { Text = "Forward" };
            back.Click += (s, e) => manager.NavigateBackward();
            forward.Click += (s, e) => manager.NavigateForward();
            EventHandler<BcfViewManagerNavigatedEventArgs> updateButtons = (s, e) =>
            {
                back.Enabled = manager.CanNavigateBackward();
                forward.Enabled = manager.CanNavigateForward();
            };
            manager.Navigated += updateButtons;
            // Called once by hand so the buttons show the right state before the first navigation.
            updateButtons(null, null);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 36 };
            buttons.Controls.AddRange(new Control[] { back, forward });
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            // The first row holds the buttons at a fixed 40 pixels; each of the three grids below
            // gets a 33 percent row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.Controls.Add(buttons);
            foreach (var dataSource in new object[] { "Customers", "CustomerOrders", new BcfValidatorResultTableView(manager) })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill };
                // Strings are data member names resolved through the manager, while the validator
                // result view is bound as a data source on its own.
                if (dataSource is string)
                {
                    grid.DataSource = manager;
                    grid.DataMember = (string)dataSource;
                }
                else
                {
                    grid.DataSource = dataSource;
                }
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
                layout.Controls.Add(grid);
            }

            var form = new Form { Text = "Customers and their orders", Width = 640, Height = 640 };
            form.Controls.Add(layout);
            // The manager is disposed only when the form closes.
            form.FormClosed += (s, e) => manager.Dispose();
            return form;
        }
    }
}
