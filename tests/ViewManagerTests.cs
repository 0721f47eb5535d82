/*
 * Checks the view layer over the Shop data set. A manager exposes one default table view per table
 * with one row view per row, and serves them for binding through ITypedList, IListSource and a
 * WinForms BindingContext. The tests cover editing through row views, lists that follow inserts,
 * deletes, relation moves and transactions, sorting, filtered custom views, child views, virtual
 * and new rows, deletion, registered view types and refused inputs. Each test starts with Anna in
 * Oslo holding orders Tea (2) and Jam (1), Ben with no city and no orders, and a manager created
 * after those rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using MelbeBex.BusinessModel;
using Xunit;

namespace MelbeBex.ViewModel.Forms.Tests
{
    /// <summary>
    /// A registered row-view type for Customer whose coded properties sit beside the column
    /// properties.
    /// </summary>
    public class CustomerRowView : BcfCommonRowView
    {
        public CustomerRowView(BcfRowViewBuilder builder)
            : base(builder)
        {
        }

        /// <summary>
        /// Stands in front of the column of the same name.
        /// </summary>
        public string Name
        {
            // Takes the place of the Name column. J11 expects this coded value, "Customer Anna",
            // instead of the raw column value.
            get { return "Customer " + this.GetRow()["Name"].Value; }
        }

        public int OrderCount
        {
            // Counted from the related child rows on each read, so it follows orders added or
            // moved later.
            get { return this.GetRow().GetRelatedRowsCell("CustomerOrders").ChildRows.Count; }
        }
    }

    public class CustomerTableView : BcfTableViewBase<CustomerRowView>
    {
        public CustomerTableView(BcfTableViewBuilder builder)
            : base(builder)
        {
        }

        /// <summary>
        /// Called by the base for each row, so every customer row view is a CustomerRowView.
        /// </summary>
        protected override CustomerRowView CreateRowView(BcfRowViewBuilder builder)
        {
            return new CustomerRowView(builder);
        }
    }

    /// <summary>
    /// Lets a test check that the factory refuses a registration of an abstract view type.
    /// </summary>
    public abstract class AbstractTableView : BcfTableViewBase<BcfCommonRowView>
    {
        protected AbstractTableView(BcfTableViewBuilder builder)
            : base(builder)
        {
        }
    }

    public class ShopViewManager : BcfViewManager
    {
        /// <summary>
        /// Passes the custom factory to the base so registered view types are used for the default
        /// views.
        /// </summary>
        public ShopViewManager(BcfDataSet dataSet, BcfTableViewFactory factory)
            : base(dataSet, factory)
        {
        }
    }

    public class ViewManagerTests
    {
        private readonly BcfDataSet dataSet = Shop.Create();
        private readonly BcfRow anna;
        private readonly BcfRow ben;
        private readonly BcfRow tea;
        private readonly BcfViewManager manager;

        public ViewManagerTests()
        {
            this.anna = this.dataSet.AddCustomer("Anna", "Oslo");
            this.ben = this.dataSet.AddCustomer("Ben");
            this.tea = this.anna.AddOrder("Tea", 2);
            this.anna.AddOrder("Jam", 1);
            this.manager = new BcfViewManager(this.dataSet);
        }

        private BcfTableViewBase Customers
        {
            get { return this.manager.DefaultViews["Customer"]; }
        }

        private BcfTableViewBase Orders
        {
            get { return this.manager.DefaultViews["Order"]; }
        }

        /// <summary>
        /// Records each ListChanged as its type plus NewIndex, such as "ItemAdded 2". It must be
        /// attached before the action under test.
        /// </summary>
        private static List<string> Log(IBindingList list)
        {
            var log = new List<string>();
            list.ListChanged += (s, e) => log.Add(e.ListChangedType + " " + e.NewIndex);
            return log;
        }

        private static IEnumerable<object> Values(IEnumerable<BcfRowView> rowViews, string column)
        {
            return rowViews.Select(rowView => rowView.GetValue(column));
        }

        [Fact]
        public void J1_TheManagerListsATableViewPerTableAndARowViewPerRow()
        {
            // As an IListSource the manager returns a typed list whose item properties are the
            // tables.
            var list = (ITypedList)((IListSource)this.manager).GetList();
            var tables = list.GetItemProperties(null);
            Assert.Equal(new[] { "Customer", "Order" }, tables.Cast<PropertyDescriptor>().Select(p => p.Name));
            Assert.Same(this.Customers, tables["Customer"].GetValue(null));

            // Passing the Customer table property as the accessor path yields the row properties,
            // with the relation as a property after the columns.
            var columns = list.GetItemProperties(new[] { tables["Customer"] });
            Assert.Equal(new[] { "Name", "City", "CustomerOrders" }, columns.Cast<PropertyDescriptor>().Select(p => p.Name));
            Assert.Equal(columns, ((ITypedList)this.Customers).GetItemProperties(new PropertyDescriptor[0]));
            var annaView = this.Customers.GetRowViewAt(0);
            Assert.Equal("Anna", columns["Name"].GetValue(annaView));
            // Ben's null City is shown as DBNull.Value.
            Assert.Equal(DBNull.Value, columns["City"].GetValue(this.Customers.GetRowViewAt(1)));

            // The data member "Customer" is resolved through the table property, and the first row
            // is current.
            var currencyManager = (CurrencyManager)new BindingContext()[this.manager, "Customer"];
            Assert.Equal(2, currencyManager.Count);
            Assert.Same(annaView, currencyManager.Current);
            Assert.Equal("Customer", list.GetListName(new[] { tables["Customer"] }));
        }

        [Fact]
        public void J2_EditingThroughBindingConvertsAndWritesTheRow()
        {
            var teaView = this.Orders.GetRowView(this.tea);
            // The string "7" is converted to the column's int type.
            teaView.SetValue("Amount", "7");
            Assert.Equal(7, this.tea["Amount"].Value);
            // DBNull written through the view is stored in the row as null.
            teaView.SetValue(this.tea.GetTable().Columns["Item"], DBNull.Value);
            Assert.Null(this.tea["Item"].Value);

            var changes = 0;
            this.tea.CellChanged += (s, e) => changes++;
            // Writing the value the cell already holds raises no CellChanged.
            this.Orders.GetRowViewProperties()["Amount"].SetValue(teaView, 7);
            Assert.Equal(0, changes);

            // Number has no value setter, so its property is read-only.
            Assert.True(this.Orders.GetRowViewProperties()["Number"].IsReadOnly);
            Assert.False(this.Orders.GetRowViewProperties()["Amount"].IsReadOnly);
        }

        [Fact]
        public void J3_ListsFollowTheDataSet()
        {
            var annaOrders = this.Customers.GetRowView(this.anna).GetChildView("CustomerOrders");
            var benOrders = this.Customers.GetRowView(this.ben).GetChildView("CustomerOrders");
            var custom = this.manager.CreateCustomView("Order", null);
            var logs = new[] { this.Orders, annaOrders, benOrders, custom }.Select(Log).ToArray();

            // Trace: Cake goes to Anna at index 2, then moves to Ben, which leaves the default
            // list unchanged but removes it from Anna's list at 2 and adds it at 0 in Ben's.
            // Deleting Tea then removes index 0 from the default list and from Anna's list.
            var cake = this.anna.AddOrder("Cake", 3);
            cake.GetRelatedRowCell("CustomerOrders").ParentRow = this.ben;
            this.tea.Delete();
            Assert.Equal(new[] { "ItemAdded 2", "ItemDeleted 0" }, logs[0]);
            Assert.Equal(new[] { "ItemAdded 2", "ItemDeleted 2", "ItemDeleted 0" }, logs[1]);
            Assert.Equal(new[] { "ItemAdded 0" }, logs[2]);
            Assert.Equal(logs[0], logs[3]);
            Assert.Equal(new object[] { "Jam" }, Values(annaOrders.BcfRowViews, "Item"));

            var cakeView = this.Orders.GetRowView(cake);
            var properties = new List<string>();
            cakeView.PropertyChanged += (s, e) =>
            {
                // Property events come after the manager has finished processing the data set
                // changes.
                Assert.False(this.manager.ProcessingDataSetChanges);
                properties.Add(e.PropertyName);
            };
            logs[0].Clear();
            // Three writes inside one transaction must yield one notification per property and one
            // ItemChanged for Cake, which is at index 1 after Tea's delete.
            var transaction = this.dataSet.BeginTransaction();
            cake["Amount"].Value = 4;
            cake["Amount"].Value = 5;
            cake["Item"].Value = "Pie";
            transaction.Commit();
            // Sorted before comparing, so the test does not depend on the order of the events.
            Assert.Equal(new[] { "Amount", "Item" }, properties.OrderBy(p => p));
            Assert.Equal(new[] { "ItemChanged 1" }, logs[0]);
        }

        [Fact]
        public void AReleaseThatAddsAndDeletesARowLeavesCustomViewsRight()
        {
            var custom = this.manager.CreateCustomView("Customer", null);
            var transaction = this.dataSet.BeginTransaction();
            // Abe is added and deleted within one transaction, so the custom view ends with Carl
            // appended and no trace of Abe.
            this.dataSet.AddCustomer("Abe").Delete();
            this.dataSet.AddCustomer("Carl");
            transaction.Commit();
            Assert.Equal(new object[] { "Anna", "Ben", "Carl" }, Values(custom.BcfRowViews, "Name"));
            Assert.False(this.manager.ProcessingDataSetChanges);
        }

        [Fact]
        public void J4_ViewsSortByNamesDescriptorsAndSeveralColumns()
        {
            var carl = this.dataSet.AddCustomer("Carl", "Bergen");
            var view = this.Customers;
            view.ApplySort("Name", ListSortDirection.Descending);
            Assert.Equal(new object[] { "Carl", "Ben", "Anna" }, Values(view.BcfRowViews, "Name"));
            Assert.Equal("Name", view.SortProperty.Name);

            // Sorting by City keeps the earlier Name sort as a secondary key, as SortDescriptions
            // shows. Ben's null City comes first, then Carl in Bergen, then Anna in Oslo.
            view.ApplySort(view.GetRowViewProperties()["City"], ListSortDirection.Ascending);
            Assert.Equal(new object[] { "Ben", "Carl", "Anna" }, Values(view.BcfRowViews, "Name"));
            Assert.Equal(new[] { "City", "Name" }, view.SortDescriptions.Cast<ListSortDescription>().Select(s => s.PropertyDescriptor.Name));

            var log = Log(view);
            // With City ascending and Name descending, Dora goes before Carl among the Bergen
            // rows, at index 1.
            this.dataSet.AddCustomer("Dora", "Bergen");
            Assert.Equal(new[] { "ItemAdded 1" }, log);

            // City descending with Name ascending gives Oslo (Anna), then Bergen (Carl, Dora),
            // then Ben with no city.
            view.ApplySort(new ListSortDescriptionCollection(new[]
            {
                new ListSortDescription(view.GetRowViewProperties()["City"], ListSortDirection.Descending),
                new ListSortDescription(view.GetRowViewProperties()["Name"], ListSortDirection.Ascending),
            }));
            Assert.Equal(new object[] { "Anna", "Carl", "Dora", "Ben" }, Values(view.BcfRowViews, "Name"));

            // Sort reorders by Name descending, but the two stored sort descriptions stay in
            // place, as the count of 2 shows.
            view.Sort(new ListSortDescriptionCollection(new[] { new ListSortDescription(view.GetRowViewProperties()["Name"], ListSortDirection.Descending) }));
            Assert.Equal(new object[] { "Dora", "Carl", "Ben", "Anna" }, Values(view.BcfRowViews, "Name"));
            Assert.Equal(2, view.SortDescriptions.Count);

            view.RemoveSort();
            Assert.False(view.IsSorted);
            // With the sort removed, a new row is appended at the end, index 4.
            this.dataSet.AddCustomer("Abe");
            Assert.Equal("Abe", view.GetRowViewAt(4).GetValue("Name"));
        }

        [Fact]
        public void J5_CustomViewsFilterRows()
        {
            var oslo = this.manager.CreateCustomView("Customer", rowView => (rowView.GetValue("City") as string) == "Oslo");
            Assert.Equal(new object[] { "Anna" }, Values(oslo.BcfRowViews, "Name"));
            // A filtered-out row has no contained row view, but GetRowView still returns one for
            // it.
            Assert.Null(oslo.GetContainedRowView(this.ben));
            Assert.NotNull(oslo.GetRowView(this.ben));

            this.ben["City"].Value = "Oslo";
            // ApplyFilter re-runs the filter, and Ben's row view is the same object the default
            // view holds.
            oslo.ApplyFilter();
            Assert.Same(this.Customers.GetRowView(this.ben), oslo.GetContainedRowView(this.ben));
            var carl = this.dataSet.AddCustomer("Carl", "Oslo");
            // Carl is in Oslo, so the filter admits him when he is added.
            Assert.Equal(3, oslo.Count);

            // Setting a new filter function re-filters the rows at once.
            oslo.FilterFunction = rowView => (string)rowView.GetValue("Name") != "Anna";
            Assert.Equal(new object[] { "Ben", "Carl" }, Values(oslo.BcfRowViews, "Name"));

            // The empty view is cached per table and stays empty when orders are added.
            var empty = this.manager.GetDefaultEmptyView("Order");
            Assert.Empty(empty);
            Assert.Same(empty, this.manager.GetDefaultEmptyView("Order"));
            this.anna.AddOrder("Cake", 1);
            Assert.Empty(empty);
        }

        [Fact]
        public void J6_ChildViewsListTheChildRowsOfARow()
        {
            var annaView = this.Customers.GetRowView(this.anna);
            var orders = annaView.GetChildView("CustomerOrders");
            // Looking up by name, by relation object or through the type descriptor returns the
            // same child view.
            Assert.Same(orders, annaView.GetChildView(this.dataSet.Relations["CustomerOrders"]));
            Assert.Same(orders, TypeDescriptor.GetProperties(annaView)["CustomerOrders"].GetValue(annaView));
            Assert.Equal(new object[] { "Tea", "Jam" }, Values(orders.BcfRowViews, "Item"));
            Assert.Same(annaView, orders.GetRowViewAt(0).GetParentRowView("CustomerOrders"));

            var bindingContext = new BindingContext();
            var customers = (CurrencyManager)bindingContext[this.manager, "Customer"];
            // The path "Customer.CustomerOrders" gives a child list that follows the customer
            // position: Anna has two orders, Ben none.
            var childOrders = (CurrencyManager)bindingContext[this.manager, "Customer.CustomerOrders"];
            Assert.Equal(2, childOrders.Count);
            customers.Position = 1;
            Assert.Equal(0, childOrders.Count);
        }

        [Fact]
        public void J7_VirtualAndNewRowsLiveOnlyInTheView()
        {
            var view = this.Customers;
            // A virtual row view appears in the view and holds values, but no table row is
            // created.
            var zed = view.AddVirtualRowView(new Dictionary<string, object> { { "Name", "Zed" } });
            Assert.True(zed.IsVirtual());
            Assert.Same(zed, view.GetRowViewAt(2));
            Assert.Equal("Zed", zed.GetValue("Name"));
            zed.SetValue("City", "Rome");
            Assert.Equal("Rome", zed.GetValue("City"));
            Assert.Equal(2, this.dataSet.Tables["Customer"].Rows.Count);
            view.RemoveVirtualRowView(zed);
            Assert.Equal(2, view.Count);
            // Only virtual row views can be removed this way, and a real one raises
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => view.RemoveVirtualRowView(view.GetRowViewAt(0)));

            // AddNew appends a fake row view at the end, and CancelNew at its index removes it
            // again.
            var added = (BcfRowView)((IBindingList)view).AddNew();
            Assert.True(added.IsFakeRowView());
            Assert.Same(added, view.GetRowViewAt(2));
            ((ICancelAddNew)view).CancelNew(2);
            Assert.Equal(2, view.Count);
        }

        [Fact]
        public void J8_RowsAreDeletedFromAView()
        {
            var orders = (BcfCommonTableView)this.Orders;
            ((IList)orders).Remove(orders.GetRowView(this.tea));
            Assert.Equal(BcfRowState.Deleted, this.tea.GetRowState());
            Assert.Equal(new object[] { "Jam" }, Values(orders.BcfRowViews, "Item"));

            var customers = (BcfCommonTableView)this.Customers;
            ((IList)customers).RemoveAt(0);
            Assert.Equal(BcfRowState.Deleted, this.anna.GetRowState());
            Assert.Empty(orders);

            var carl = this.dataSet.AddCustomer("Carl");
            customers.AllowDelete = false;
            // While AllowDelete is false, Remove returns false and deletes nothing.
            Assert.False(((ICollection<BcfCommonRowView>)customers).Remove(customers.GetRowView(carl)));
            customers.AllowDelete = true;
            Assert.True(((ICollection<BcfCommonRowView>)customers).Remove(customers.GetRowView(carl)));
            Assert.True(customers.GetRowView(this.ben).Delete());
            Assert.Empty(customers);

            var zed = customers.AddVirtualRowView(null);
            // A virtual row has no data-set row, and deleting it raises InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => zed.Delete());
        }

        [Fact]
        public void J11_RegisteredViewTypesServeTheirTable()
        {
            var factory = new BcfTableViewFactory();
            factory.RegisterViewType("Customer", builder => new CustomerTableView(builder));
            // The default registration covers Order, which has no type of its own.
            factory.RegisterDefaultViewType();
            var shopManager = new ShopViewManager(this.dataSet, factory);

            var customers = (CustomerTableView)shopManager.DefaultViews["Customer"];
            Assert.IsType<BcfCommonTableView>(shopManager.DefaultViews["Order"]);
            var properties = customers.GetRowViewProperties();
            // Coded properties come first, then columns that are not replaced, then relations.
            Assert.Equal(new[] { "Name", "OrderCount", "City", "CustomerOrders" }, properties.Cast<PropertyDescriptor>().Select(p => p.Name));
            Assert.IsType<BcfCodedPropertyDescriptor>(properties["Name"]);
            Assert.Equal("Customer Anna", customers[0].GetValue("Name"));
            Assert.Equal(2, properties["OrderCount"].GetValue(customers[0]));
            // The relation property is typed as the common table view.
            Assert.Equal(typeof(BcfCommonTableView), properties["CustomerOrders"].PropertyType);
        }

        [Fact]
        public void UnconvertibleValuesAndColumnsOfAnotherTableAreRefused()
        {
            var teaView = this.Orders.GetRowView(this.tea);
            // A string that cannot be converted raises FormatException and leaves the row's value
            // and state unchanged.
            Assert.Throws<FormatException>(() => teaView.SetValue("Amount", "many"));
            Assert.Equal(2, this.tea["Amount"].Value);
            Assert.Equal(BcfRowState.Unchanged, this.tea.GetRowState());

            var name = this.dataSet.Tables["Customer"].Columns["Name"];
            var relation = this.dataSet.Relations["CustomerOrders"];
            // A column or relation from the Customer table is refused for an Order row view.
            Assert.Throws<ArgumentException>(() => teaView.GetErrors(name));
            Assert.Throws<ArgumentException>(() => teaView.GetValidationTags(name));
            Assert.Throws<ArgumentException>(() => teaView.GetChildView(relation));
            // Customer is the parent side of the relation, so asking a customer view for a parent
            // row view is refused.
            Assert.Throws<ArgumentException>(() => this.Customers.GetRowView(this.anna).GetParentRowView(relation));
        }

        [Fact]
        public void SortingPutsEmptyValuesFirstAscendingAndKeepsTiesInCreationOrder()
        {
            this.dataSet.AddCustomer("Carl", "Oslo");
            this.dataSet.AddCustomer("Abe");
            var view = this.Customers;
            // Trace: Anna (Oslo), Ben (none), Carl (Oslo), Abe (none). Ascending puts the empty
            // cities first and keeps ties in creation order: Ben, Abe, Anna, Carl. Descending puts
            // Anna, Carl first and then Ben, Abe.
            view.ApplySort("City", ListSortDirection.Ascending);
            Assert.Equal(new object[] { "Ben", "Abe", "Anna", "Carl" }, Values(view.BcfRowViews, "Name"));
            view.ApplySort("City", ListSortDirection.Descending);
            Assert.Equal(new object[] { "Anna", "Carl", "Ben", "Abe" }, Values(view.BcfRowViews, "Name"));
            // Sorting by a column the table lacks raises ArgumentException.
            Assert.Throws<ArgumentException>(() => view.ApplySort("Street", ListSortDirection.Descending));
        }

        [Fact]
        public void TheFactoryRefusesAbstractTypesAndRegistrationsOnceLocked()
        {
            var factory = new BcfTableViewFactory();
            // A view type that cannot be instantiated is refused when registered.
            Assert.Throws<InvalidOperationException>(() => factory.RegisterViewType<AbstractTableView>("Order", builder => null));
            factory.RegisterDefaultViewType();
            // Once a manager has been created with the factory, later registrations are refused.
            new ShopViewManager(this.dataSet, factory).Dispose();
            Assert.Throws<InvalidOperationException>(() => factory.RegisterViewType("Customer", builder => new CustomerTableView(builder)));
        }

        [Fact]
        public void AWriteWhileTheDataSetIsLockedIsDropped()
        {
            var annaView = this.Customers.GetRowView(this.anna);
            var ignored = 0;
            this.manager.IgnoreRecurrentDataChange += (s, e) => ignored++;
            // Writes from inside the list event, while the data set is still being processed. The
            // write is dropped, one IgnoreRecurrentDataChange is raised and City stays Oslo.
            this.Customers.ListChanged += (s, e) => annaView.SetValue("City", "Rome");
            this.dataSet.AddCustomer("Carl");
            Assert.Equal(1, ignored);
            Assert.Equal("Oslo", this.anna["City"].Value);
        }

        [Fact]
        public void ChildViewsCreatedDuringTheReleaseAreFilledWhenItEnds()
        {
            BcfTableViewBase carlOrders = null;
            var countDuringRelease = -1;
            this.Customers.ListChanged += (s, e) =>
            {
                // A child view created inside the release has no rows yet, as the recorded count
                // shows.
                carlOrders = this.Customers.GetRowViewAt(e.NewIndex).GetChildView("CustomerOrders");
                countDuringRelease = carlOrders.Count;
            };
            var transaction = this.dataSet.BeginTransaction();
            var carl = this.dataSet.AddCustomer("Carl");
            foreach (var item in new[] { "Tea", "Pie" })
            {
                carl.GetRelatedRowsCell("CustomerOrders").AddChildRow(this.dataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Item", item } }));
            }
            transaction.Commit();
            Assert.Equal(0, countDuringRelease);
            // After Commit the child view holds both orders in the order they were added.
            Assert.Equal(new object[] { "Tea", "Pie" }, Values(carlOrders.BcfRowViews, "Item"));
            // Moving Tea under Carl adds it to the existing child view, so the count becomes 3.
            this.tea.GetRelatedRowCell("CustomerOrders").ParentRow = carl;
            Assert.Equal(3, carlOrders.Count);
        }
    }
}
