/*
 * Tests the hierarchical view manager over a data set, which holds a root binding source over one
 * table and branch sources that list the children of their parent source's current row. Navigator
 * opens up the manager's protected add and remove methods, ShopNavigator builds customers with an
 * orders branch, and FleetNavigationTests builds three levels over a hand-made schema. The tests
 * reach each source's currency manager through a Windows Forms BindingContext keyed by source
 * name. They check selection, NavigateTo, history, saved records, disposal and argument checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Design;
using Xunit;

namespace MelbeBex.ViewModel.Forms.Tests
{
    /// <summary>
    /// Adds nothing to the base class; it gives the factory delegates a concrete type to return.
    /// </summary>
    public class ShopSource : BcfBindingSource
    {
        public ShopSource(BcfBindingSourceBuilder builder)
            : base(builder)
        {
        }
    }

    /// <summary>
    /// A caller's manager, whose sources the caller adds.
    /// </summary>
    public class Navigator : BcfHierarchicalViewManager
    {
        public Navigator(BcfDataSet dataSet)
            : base(dataSet)
        {
        }

        /// <summary>
        /// With no factory given, the default builds a ShopSource from the builder.
        /// </summary>
        public ShopSource AddRoot(string name, string tableName, Func<BcfBindingSourceBuilder, ShopSource> create = null)
        {
            return this.AddRootBindingSource(name, tableName, create ?? (builder => new ShopSource(builder)));
        }

        /// <summary>
        /// The branch's relation is named by string and resolved against the parent source's table.
        /// </summary>
        public ShopSource AddBranch(string name, BcfBindingSource parent, string relationName, Func<BcfBindingSourceBuilder, ShopSource> create = null)
        {
            return this.AddBranchBindingSource(name, parent, relationName, create ?? (builder => new ShopSource(builder)));
        }

        public void Remove(BcfBindingSource source)
        {
            this.RemoveBindingSource(source);
        }
    }

    /// <summary>
    /// Customers at the root, their orders in a branch.
    /// </summary>
    public class ShopNavigator : Navigator
    {
        public ShopNavigator(BcfDataSet dataSet)
            : base(dataSet)
        {
            // The root is added first because the branch needs it as its parent.
            this.Customers = this.AddRoot("Customers", "Customer");
            // The branch is named after its relation, so the BindingContext lookups below use
            // "CustomerOrders" as the member.
            this.Orders = this.AddBranch("CustomerOrders", this.Customers, "CustomerOrders");
        }

        public ShopSource Customers { get; private set; }

        public ShopSource Orders { get; private set; }
    }

    public class NavigationTests
    {
        private readonly BcfDataSet dataSet = Shop.Create();
        private readonly BcfRow anna;
        private readonly BcfRow ben;
        private readonly BcfRow tea;
        private readonly BcfRow jam;
        private readonly BcfRow pie;
        private readonly ShopNavigator navigator;
        private readonly BindingContext bindingContext = new BindingContext();
        private readonly List<string> navigated = new List<string>();

        public NavigationTests()
        {
            this.anna = this.dataSet.AddCustomer("Anna");
            this.ben = this.dataSet.AddCustomer("Ben");
            // Anna gets Tea then Jam, and Ben gets Pie, so Anna's orders list has two rows and
            // Ben's has one.
            this.tea = this.anna.AddOrder("Tea", 2);
            this.jam = this.anna.AddOrder("Jam", 1);
            this.pie = this.ben.AddOrder("Pie", 3);
            // The navigator is made after all rows exist, so its views start over the full data.
            this.navigator = new ShopNavigator(this.dataSet);
            // Both handlers log into one list, so tests see whether the branch or the manager
            // reports a navigation first.
            this.navigator.Navigated += (s, e) => this.navigated.Add("manager " + e.Kind);
            this.navigator.Orders.Navigated += (s, e) => this.navigated.Add("orders " + e.Kind);
        }

        private CurrencyManager CustomersManager
        {
            // The BindingContext keyed by the navigator and a source name is expected to return
            // that source's own CurrencyManager, as J12 checks.
            get { return (CurrencyManager)this.bindingContext[this.navigator, "Customers"]; }
        }

        private CurrencyManager OrdersManager
        {
            get { return (CurrencyManager)this.bindingContext[this.navigator, "CustomerOrders"]; }
        }

        private object[] Selection()
        {
            // Returns the current customer's name and the current order's item, or null for the
            // item when the branch has no current row.
            var order = this.navigator.Orders.CurrentRow;
            return new[] { this.navigator.Customers.CurrentRow["Name"].Value, order == null ? null : order["Item"].Value };
        }

        [Fact]
        public void J12_TheBranchFollowsTheCurrentRowOfItsParent()
        {
            Assert.Same(this.navigator.Customers.CurrencyManager, this.CustomersManager);
            Assert.Same(this.navigator.Orders.CurrencyManager, this.OrdersManager);
            // A null member gives the manager's own currency manager.
            Assert.Same(this.navigator.CurrencyManager, this.navigator.GetRelatedCurrencyManager(null));
            Assert.Equal(new object[] { "Anna", "Tea" }, this.Selection());
            Assert.Equal(2, this.OrdersManager.Count);

            // Moving the customers' position to Ben switches the branch to his one order. The
            // branch reports its navigation before the manager does.
            this.CustomersManager.Position = 1;
            Assert.Equal(new object[] { "Ben", "Pie" }, this.Selection());
            Assert.Same(this.navigator.Orders.List.GetRowView(this.pie), this.OrdersManager.Current);
            Assert.Equal(new[] { "orders Normal", "manager Normal" }, this.navigated);

            // Setting CurrentRowView on the root moves the currency manager's position back to
            // Anna.
            this.navigator.Customers.CurrentRowView = this.navigator.Customers.List.GetRowView(this.anna);
            Assert.Equal(0, this.CustomersManager.Position);
            this.OrdersManager.Position = 1;
            Assert.Same(this.jam, this.navigator.Orders.CurrentRow);

            // Sorting names descending puts Anna second, so the position follows her to 1 and she
            // stays current.
            this.navigator.Customers.List.ApplySort("Name", System.ComponentModel.ListSortDirection.Descending);
            Assert.Equal(1, this.CustomersManager.Position);
            Assert.Same(this.anna, this.navigator.Customers.CurrentRow);
            // An unknown member name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => this.navigator.GetRelatedCurrencyManager("Invoices"));
        }

        [Fact]
        public void J13_NavigateToMovesTheAncestorsFirst()
        {
            // NavigateTo on the manager returns true once Pie is current, with Ben selected above
            // it.
            Assert.True(this.navigator.NavigateTo(this.pie));
            Assert.Equal(new object[] { "Ben", "Pie" }, this.Selection());
            Assert.Equal(1, this.CustomersManager.Position);
            // NavigateTo on a branch moves its ancestors too: Jam is under Anna, so the customer
            // moves back and Jam lands at position 1.
            Assert.True(this.navigator.Orders.NavigateTo(this.jam));
            Assert.Equal(new object[] { "Anna", "Jam" }, this.Selection());
            Assert.Equal(1, this.OrdersManager.Position);

            // An order with no parent is in no branch list, so NavigateTo returns false, as it
            // does for null, and the selection does not move.
            var loose = this.dataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Item", "Loose" } });
            Assert.False(this.navigator.NavigateTo(loose));
            Assert.False(this.navigator.NavigateTo(null));
            Assert.Equal(new object[] { "Anna", "Jam" }, this.Selection());
        }

        [Fact]
        public void J14_TheHistoryGoesBackAndForwardWithTheViewState()
        {
            // Handlers add the current tab to each collected view state, so tab is changed between
            // steps to tell them apart.
            var tab = 1;
            var restored = new List<object>();
            this.navigator.ViewStateCollect += (s, e) => e.ViewState.Add(tab);
            this.navigator.ViewStateRestore += (s, e) => restored.AddRange(e.ViewState);
            // Clearing first means only the steps below are in the history.
            this.navigator.ClearNavigationHistory();
            Assert.False(this.navigator.CanNavigateBackward());

            this.navigator.NavigateTo(this.pie);
            tab = 2;
            this.navigator.NavigateTo(this.jam);
            Assert.True(this.navigator.CanNavigateBackward());
            Assert.False(this.navigator.CanNavigateForward());

            this.navigated.Clear();
            // Going back to Pie restores 1, the value tab had when Pie was navigated to, and the
            // manager reports a Restore navigation.
            this.navigator.NavigateBackward();
            Assert.Equal(new object[] { "Ben", "Pie" }, this.Selection());
            Assert.Equal(new object[] { 1 }, restored);
            Assert.Equal(1, this.CustomersManager.Position);
            Assert.Contains("manager Restore", this.navigated);
            this.navigator.NavigateBackward();
            // A second step back reaches the selection from before the first NavigateTo, Anna and
            // Tea, and nothing is left behind it.
            Assert.Equal(new object[] { "Anna", "Tea" }, this.Selection());
            Assert.False(this.navigator.CanNavigateBackward());

            // Two steps forward return to the newest step, Anna and Jam.
            this.navigator.NavigateForward();
            this.navigator.NavigateForward();
            Assert.Equal(new object[] { "Anna", "Jam" }, this.Selection());
            Assert.False(this.navigator.CanNavigateForward());

            this.navigator.ClearNavigationHistory();
            Assert.False(this.navigator.CanNavigateBackward());
        }

        [Fact]
        public void J15_ARecordBringsBackItsState()
        {
            var tab = 1;
            var restored = new List<object>();
            this.navigator.ViewStateCollect += (s, e) => e.ViewState.Add(tab);
            this.navigator.ViewStateRestore += (s, e) => restored.AddRange(e.ViewState);
            // The record is taken at Anna and Jam while tab is 1, so restoring it after moving to
            // Pie with tab 2 brings back both that selection and the view state 1.
            this.navigator.NavigateTo(this.jam);
            var record = this.navigator.CreateNavigationStateRecord();

            tab = 2;
            this.navigator.NavigateTo(this.pie);
            this.navigator.RestoreNavigationStateRecord(record);
            Assert.Equal(new object[] { "Anna", "Jam" }, this.Selection());
            Assert.Equal(new object[] { 1 }, restored);
            Assert.Equal(1, this.OrdersManager.Position);

            // Going back after the restore returns to Pie, the selection the restore replaced.
            this.navigator.NavigateBackward();
            Assert.Equal(new object[] { "Ben", "Pie" }, this.Selection());
        }

        [Fact]
        public void J16_DisposingTheManagerDisposesWhatItMade()
        {
            // A custom view and a row view of a default view are made through the manager so that
            // the test can check whether Dispose reaches them.
            var custom = this.navigator.CreateCustomView("Order", null);
            var annaView = this.navigator.DefaultViews["Customer"].GetRowView(this.anna);
            var disposed = 0;
            this.navigator.Disposed += (s, e) => disposed++;
            // Removing a source disposes it and drops it from BindingSources; a branch with the
            // same name can then be added again.
            this.navigator.Remove(this.navigator.Orders);
            Assert.True(this.navigator.Orders.IsDisposed);
            Assert.Equal(new[] { "Customers" }, this.navigator.BindingSources.Select(source => source.Name));
            this.navigator.NavigateTo(this.ben);
            var orders = this.navigator.AddBranch("CustomerOrders", this.navigator.Customers, "CustomerOrders");

            // Dispose raises Disposed once and disposes the custom view, the default views and
            // their row views, and every source, including the one added after the removal.
            // Disposed sources throw ObjectDisposedException.
            this.navigator.Dispose();
            Assert.Equal(1, disposed);
            Assert.True(custom.IsDisposed);
            Assert.All(this.navigator.DefaultViews, view => Assert.True(view.IsDisposed));
            Assert.False(annaView.IsAlive());
            Assert.True(this.navigator.Customers.IsDisposed);
            Assert.True(orders.IsDisposed);
            Assert.Throws<ObjectDisposedException>(() => this.navigator.Customers.CurrentRowView = null);
            Assert.Throws<ObjectDisposedException>(() => orders.NavigateTo(this.tea));

            // The disposed custom view no longer follows the data, so adding an order leaves its
            // count as it was.
            var count = custom.Count;
            this.anna.AddOrder("Cake", 1);
            Assert.Equal(count, custom.Count);
        }

        [Fact]
        public void AddingSourcesRefusesBadArguments()
        {
            // A second navigator over another data set supplies a source that belongs to a
            // different manager.
            var other = new ShopNavigator(Shop.Create());
            // Expected exceptions: an unknown table gives ArgumentException and a taken root name
            // gives BcfComputeException. A factory returning null gives InvalidOperationException.
            // A parent from another manager, a parent whose table is not the relation's parent, or
            // a taken branch name gives ArgumentException.
            Assert.Throws<ArgumentException>(() => this.navigator.AddRoot("Invoices", "Invoice"));
            Assert.Throws<BcfComputeException>(() => this.navigator.AddRoot("Customers", "Customer"));
            Assert.Throws<InvalidOperationException>(() => this.navigator.AddRoot("Buyers", "Customer", builder => null));
            Assert.Throws<ArgumentException>(() => this.navigator.AddBranch("OrderItems", other.Customers, "CustomerOrders"));
            Assert.Throws<ArgumentException>(() => this.navigator.AddBranch("OrderItems", this.navigator.Orders, "CustomerOrders"));
            Assert.Throws<ArgumentException>(() => this.navigator.AddBranch("CustomerOrders", this.navigator.Customers, "CustomerOrders"));
            Assert.Throws<InvalidOperationException>(() => this.navigator.AddBranch("OrderLines", this.navigator.Customers, "CustomerOrders", builder => null));

            // The refused calls add no source and leave navigation and history working.
            Assert.Equal(new[] { "Customers", "CustomerOrders" }, this.navigator.BindingSources.Select(source => source.Name));
            this.navigator.NavigateTo(this.pie);
            Assert.Equal(new[] { "orders Normal", "manager Normal" }, this.navigated);
            Assert.True(this.navigator.CanNavigateBackward());
        }

        [Fact]
        public void NavigateToRefusesDeletedRowsAndRowsOfAnotherTable()
        {
            // A customer row given to the orders branch throws ArgumentException, as does a
            // deleted order given to either the branch or the manager.
            Assert.Throws<ArgumentException>(() => this.navigator.Orders.NavigateTo(this.anna));
            this.tea.Delete();
            Assert.Throws<ArgumentException>(() => this.navigator.Orders.NavigateTo(this.tea));
            Assert.Throws<ArgumentException>(() => this.navigator.NavigateTo(this.tea));

            this.navigated.Clear();
            // After the refused calls, a valid navigation still raises both events and records a
            // step.
            this.navigator.NavigateTo(this.pie);
            Assert.Equal(new[] { "orders Normal", "manager Normal" }, this.navigated);
            Assert.True(this.navigator.CanNavigateBackward());
        }

        [Fact]
        public void HistoryStepsWhoseRowWasDeletedAreSkipped()
        {
            // Pie's step is skipped once Pie is deleted, so going back from Jam lands on the first
            // step, Anna and Tea, with nothing behind it.
            this.navigator.NavigateTo(this.pie);
            this.navigator.NavigateTo(this.jam);
            this.pie.Delete();
            this.navigator.NavigateBackward();
            Assert.Equal(new object[] { "Anna", "Tea" }, this.Selection());
            Assert.False(this.navigator.CanNavigateBackward());
        }

        [Fact]
        public void AManagerWithNoSourceHasNoHistory()
        {
            // A navigator with no binding source has no step to go back to.
            Assert.False(new Navigator(this.dataSet).CanNavigateBackward());
        }

        [Fact]
        public void NoHistoryIsRecordedWhileTrackingIsOff()
        {
            // While tracking is off NavigateTo adds no step; once it is back on, the next
            // navigation records one.
            this.navigator.NavigationTrackingEnabled = false;
            this.navigator.NavigateTo(this.pie);
            Assert.False(this.navigator.CanNavigateBackward());
            this.navigator.NavigationTrackingEnabled = true;
            this.navigator.NavigateTo(this.jam);
            Assert.True(this.navigator.CanNavigateBackward());
        }

        [Fact]
        public void ADeleteUnderTheCurrentRowKeepsTheLastGoodPosition()
        {
            // Cake is Anna's third order, so her list is Tea, Jam, Cake, and position 1 is Jam.
            var cake = this.anna.AddOrder("Cake", 1);
            this.OrdersManager.Position = 1;
            // Deleting the current row Jam moves Cake into position 1 and makes it current.
            // Deleting Cake, by then the last row, moves the position back to Tea at 0.
            this.jam.Delete();
            Assert.Same(cake, this.navigator.Orders.CurrentRow);
            Assert.Equal(1, this.OrdersManager.Position);
            cake.Delete();
            Assert.Same(this.tea, this.navigator.Orders.CurrentRow);
            Assert.Equal(0, this.OrdersManager.Position);
        }
    }

    /// <summary>
    /// Areas, their depots and the depots' trucks: sources three levels deep.
    /// </summary>
    public class FleetNavigationTests
    {
        private readonly BcfDataSet dataSet;
        private readonly Dictionary<string, BcfRow> rows = new Dictionary<string, BcfRow>();
        private readonly Navigator navigator;
        private readonly ShopSource areas;
        private readonly ShopSource depots;
        private readonly ShopSource trucks;

        public FleetNavigationTests()
        {
            // Builds the schema by hand: three tables with one Name column each, and two relations
            // chaining Area to Depot to Truck, both with rule None for update and delete.
            var setup = new BcfDataSetSetup("Fleet");
            // Select passes each name to AddTable, so tables holds the Area, Depot and Truck
            // setups in that order, which the relations below index.
            var tables = new[] { "Area", "Depot", "Truck" }.Select(setup.AddTable).ToArray();
            Array.ForEach(tables, table => table.AddColumn("Name"));
            setup.AddRelation("AreaDepots", tables[0], tables[1], BcfRelationRule.None, BcfRelationRule.None);
            setup.AddRelation("DepotTrucks", tables[1], tables[2], BcfRelationRule.None, BcfRelationRule.None);
            this.dataSet = new BcfDataSet(setup);
            // Rows are added top down, so each parent already exists in rows when a child names
            // it.
            this.Add("Area", "Spain", null);
            this.Add("Area", "Norway", null);
            this.Add("Depot", "Malaga", "Spain");
            this.Add("Depot", "Toledo", "Spain");
            this.Add("Depot", "Bodo", "Norway");
            // Lonely has no area, so neither it nor its truck LO-1 can be reached from the area
            // root.
            this.Add("Depot", "Lonely", null);
            this.Add("Truck", "MA-1", "Malaga");
            this.Add("Truck", "MA-2", "Malaga");
            this.Add("Truck", "MA-3", "Malaga");
            this.Add("Truck", "TR-1", "Toledo");
            this.Add("Truck", "TR-2", "Toledo");
            this.Add("Truck", "BO-1", "Bodo");
            this.Add("Truck", "LO-1", "Lonely");
            // Sources are added root first, each branch under the one above it.
            this.navigator = new Navigator(this.dataSet);
            this.areas = this.navigator.AddRoot("Areas", "Area");
            this.depots = this.navigator.AddBranch("Depots", this.areas, "AreaDepots");
            this.trucks = this.navigator.AddBranch("Trucks", this.depots, "DepotTrucks");
        }

        /// <summary>
        /// Adds a row in one transaction, under the named parent where one is given.
        /// </summary>
        private void Add(string table, string name, string parent)
        {
            var transaction = this.dataSet.BeginTransaction();
            // The row is stored by name in rows, which Attach and the tests use to look it up.
            this.rows[name] = this.dataSet.Tables[table].AddNewRow(new Dictionary<string, object> { { "Name", name } });
            if (parent != null)
            {
                this.Attach(name, parent);
            }
            transaction.Commit();
        }

        private void Attach(string child, string parent)
        {
            // The parent table's ParentRelations is expected to hold exactly the one relation to
            // its children, since Single throws otherwise. Attaching a row that already has a
            // parent moves it to the new one.
            this.rows[parent].GetRelatedRowsCell(this.rows[parent].GetTable().ParentRelations.Single()).AddChildRow(this.rows[child]);
        }

        private object[] Selection()
        {
            // Reads the Name of each level's current row, from area down to truck.
            return new[] { this.areas, this.depots, this.trucks }.Select(source => source.CurrentRow["Name"].Value).ToArray();
        }

        [Fact]
        public void ABranchListsTheChildrenOfItsParentsCurrentRowAfterRowsMove()
        {
            this.navigator.NavigateTo(this.rows["MA-2"]);
            var changes = new List<string>();
            this.trucks.List.ListChanged += (s, e) => changes.Add(e.ListChangedType.ToString());
            this.trucks.Navigated += (s, e) => changes.Add("navigated");
            // Moving TR-1 from Toledo to Bodo touches neither the current depot Malaga's list nor
            // the selection, so the trucks list raises nothing.
            this.Attach("TR-1", "Bodo");
            Assert.Empty(changes);

            var transaction = this.dataSet.BeginTransaction();
            // In one transaction MA-2, the current truck, leaves Malaga and TR-2 joins it. After
            // the commit, the list holds MA-1, MA-3 and the appended TR-2, and the current row
            // falls to MA-1 at position 0.
            this.Attach("MA-2", "Toledo");
            this.Attach("TR-2", "Malaga");
            transaction.Commit();
            Assert.Equal(new object[] { "MA-1", "MA-3", "TR-2" }, this.trucks.List.BcfRowViews.Select(rowView => rowView.GetValue("Name")));
            Assert.Equal(new object[] { "Spain", "Malaga", "MA-1" }, this.Selection());
            Assert.Equal(0, this.trucks.CurrencyManager.Position);

            // MA-4 is added with no parent and attached afterwards, outside any transaction. It
            // appears at index 3, the end of the list, without changing the selection.
            this.Add("Truck", "MA-4", null);
            this.Attach("MA-4", "Malaga");
            Assert.Equal(4, this.trucks.List.Count);
            Assert.Same(this.rows["MA-4"], this.trucks.List.GetRowViewAt(3).GetRow());
            Assert.Equal(new object[] { "Spain", "Malaga", "MA-1" }, this.Selection());
        }

        [Fact]
        public void NavigateToARowWhoseAncestorCantBeReachedMovesNothing()
        {
            // LO-1's depot has no area, so both the branch and the manager return false, and MA-2
            // stays current at position 1.
            this.navigator.NavigateTo(this.rows["MA-2"]);
            Assert.False(this.trucks.NavigateTo(this.rows["LO-1"]));
            Assert.False(this.navigator.NavigateTo(this.rows["LO-1"]));
            Assert.Equal(new object[] { "Spain", "Malaga", "MA-2" }, this.Selection());
            Assert.Equal(1, this.trucks.CurrencyManager.Position);
        }

        [Fact]
        public void ARestorePassesOverASavedRowThatLeftTheList()
        {
            // The record and the history step both saved MA-3 under Malaga. Once MA-3 moves to
            // Toledo, both going back and restoring the record give Spain and Malaga, but the
            // truck falls to MA-1 at position 0.
            this.navigator.NavigateTo(this.rows["MA-3"]);
            var record = this.navigator.CreateNavigationStateRecord();
            this.navigator.NavigateTo(this.rows["BO-1"]);
            this.Attach("MA-3", "Toledo");
            this.navigator.NavigateBackward();
            Assert.Equal(new object[] { "Spain", "Malaga", "MA-1" }, this.Selection());
            Assert.Equal(0, this.trucks.CurrencyManager.Position);

            this.navigator.NavigateTo(this.rows["BO-1"]);
            this.navigator.RestoreNavigationStateRecord(record);
            Assert.Equal(new object[] { "Spain", "Malaga", "MA-1" }, this.Selection());
            Assert.Equal(0, this.trucks.CurrencyManager.Position);
        }

        [Fact]
        public void ADeleteAfterARestoreKeepsTheRestoredRow()
        {
            // Going back restores Toledo with TR-1 current. Adding TR-8 and TR-9 after it and
            // deleting TR-8 leaves TR-1 current at position 0.
            this.navigator.NavigateTo(this.rows["TR-1"]);
            this.navigator.NavigateTo(this.rows["MA-2"]);
            this.navigator.NavigateBackward();
            this.Add("Truck", "TR-8", "Toledo");
            this.Add("Truck", "TR-9", "Toledo");
            this.rows["TR-8"].Delete();
            Assert.Equal(new object[] { "Spain", "Toledo", "TR-1" }, this.Selection());
            Assert.Equal(0, this.trucks.CurrencyManager.Position);
        }
    }
}
