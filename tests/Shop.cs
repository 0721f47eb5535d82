/*
 * Builds a small data set for the tests. It has a Customer table keyed by Name and an Order table
 * that hangs under customers through a cascading relation, plus extension methods that add rows to
 * it. Create accepts extra behavior items for the Order table so a caller can attach validators
 * before the data set exists. AddOrder goes from a customer row to its data set, adds the order
 * row and links it under that customer inside one committed transaction.
 */
using System.Collections.Generic;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;
using MelbeBex.BusinessModel.Design;
using MelbeBex.ViewModel.Forms.Navigation;

namespace MelbeBex.ViewModel.Forms.Tests
{
    /// <summary>
    /// Customers and their orders, related with cascade, as a caller sets them up.
    /// </summary>
    internal static class Shop
    {
        public static BcfDataSet Create(params BcfTableBehaviorItemBase[] orderItems)
        {
            var setup = new BcfDataSetSetup("Shop") { BehaviorItems = { new NavigationUndoRepository() } };
            var customers = setup.AddTable("Customer");
            // Name is the key column, so it also refuses null.
            Column<string>(customers, "Name", true).BehaviorItems.Add(new BcfColumnNotNullConstraint());
            Column<string>(customers, "City", true);
            customers.BehaviorItems.Add(new BcfTablePrimaryKey(new[] { "Name" }));
            var orders = setup.AddTable("Order");
            Column<string>(orders, "Item", true);
            Column<int>(orders, "Amount", true);
            // Number gets no value setter, and ViewManagerTests expects its row-view property to
            // be read-only.
            Column<int>(orders, "Number", false);
            // Caller-supplied items such as ValidationTests' RowValidator go onto Order before the
            // data set is built from the setup.
            orders.BehaviorItems.AddRange(orderItems);
            // Both rules cascade: tests that delete Anna expect her orders to go with her.
            setup.AddRelation("CustomerOrders", customers, orders, BcfRelationRule.Cascade, BcfRelationRule.Cascade);
            return new BcfDataSet(setup);
        }

        /// <summary>
        /// Every column gets a type and a matching type constraint for T; the value setter is added
        /// only when canSet is true.
        /// </summary>
        private static BcfColumnSetup Column<T>(BcfTableSetup table, string name, bool canSet)
        {
            var column = table.AddColumn(name);
            column.BehaviorItems.Add(new BcfColumnType(typeof(T)));
            column.BehaviorItems.Add(new BcfColumnTypeConstraint<T>());
            if (canSet)
            {
                column.BehaviorItems.Add(new BcfColumnValueSetter());
            }
            return column;
        }

        public static BcfRow AddCustomer(this BcfDataSet dataSet, string name, string city = null)
        {
            // City defaults to null, which a row view later reports as DBNull.Value.
            return dataSet.Tables["Customer"].AddNewRow(new Dictionary<string, object> { { "Name", name }, { "City", city } });
        }

        /// <summary>
        /// Adds an order under the customer, in one transaction.
        /// </summary>
        public static BcfRow AddOrder(this BcfRow customer, string item, int amount)
        {
            var transaction = customer.GetTable().DataSet.BeginTransaction();
            var order = customer.GetTable().DataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Item", item }, { "Amount", amount } });
            // Linking happens before Commit, so observers see the new order already under its
            // customer.
            customer.GetRelatedRowsCell("CustomerOrders").AddChildRow(order);
            transaction.Commit();
            return order;
        }
    }
}
