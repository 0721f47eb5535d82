/*
 * Checks the data set's transaction behaviour on a shop data set: the notifications raised on
 * commit, rollback, undo and redo, refused changes, row states, and copying of the navigation data
 * set. The constructor adds two customers and then hooks the release start and end events, the
 * Order table's row collection and each customer's CustomerOrders child rows. As a result, every
 * test reads one ordered log of what was raised. Tests clear the log after their own setup steps,
 * so only the step under test shows in it.
 */
using System.Collections.Generic;
using System.Linq;
using MelbeBex.BusinessModel;
using MelbeBex.ViewModel.Forms.Navigation;
using Xunit;

namespace MelbeBex.ViewModel.Forms.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from its own data set and
        /// an empty log.
        /// </summary>
        private readonly BcfDataSet dataSet = Shop.Create();
        private readonly List<string> log = new List<string>();
        private readonly BcfRow anna;
        private readonly BcfRow ben;

        public ModelTests()
        {
            // The customers are added before any handler is hooked, so their additions never reach
            // the log.
            this.anna = this.dataSet.AddCustomer("Anna");
            this.ben = this.dataSet.AddCustomer("Ben");
            this.dataSet.EventsReleaseStart += (s, e) => this.log.Add("start");
            this.dataSet.EventsReleaseEnd += (s, e) => this.log.Add("end");
            // Entries read as "Rows", the action and the order's Item, for example "Rows Add Tea".
            this.dataSet.Tables["Order"].Rows.RowCollectionChanged += (s, e) => this.log.Add("Rows " + e.Action + " " + e.Row["Item"].Value);
            foreach (var customer in new[] { this.anna, this.ben })
            {
                // Each handler logs under its own customer's name, giving entries such as "Anna
                // Add Tea".
                var name = customer["Name"].Value;
                customer.GetRelatedRowsCell("CustomerOrders").ChildRows.RowCollectionChanged += (s, e) => this.log.Add(name + " " + e.Action + " " + e.Row["Item"].Value);
            }
        }

        private BcfRowCollection OrdersOf(BcfRow customer)
        {
            return customer.GetRelatedRowsCell("CustomerOrders").ChildRows;
        }

        [Fact]
        public void ReleasedNotificationsComeInOrderAfterTheCommit()
        {
            // Inside an explicit transaction nothing is raised until Commit. The commit then
            // raises the table's Add before the parent's child-list Add, framed by one start and
            // one end.
            var transaction = this.dataSet.BeginTransaction();
            var tea = this.dataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Item", "Tea" } });
            this.anna.GetRelatedRowsCell("CustomerOrders").AddChildRow(tea);
            Assert.Empty(this.log);
            transaction.Commit();
            Assert.Equal(new[] { "start", "Rows Add Tea", "Anna Add Tea", "end" }, this.log);

            this.log.Clear();
            // Setting the parent outside any explicit transaction still gets one start and end
            // frame, with the old parent's Remove before the new parent's Add.
            tea.GetRelatedRowCell("CustomerOrders").ParentRow = this.ben;
            Assert.Equal(new[] { "start", "Anna Remove Tea", "Ben Add Tea", "end" }, this.log);

            this.ben.AddOrder("Jam", 1);
            this.log.Clear();
            // For each of Ben's orders in turn, the expected log has the parent list's Remove
            // before the table's Remove, and Tea ends Deleted. So in this data set, deleting a
            // parent deletes its children rather than detaching them.
            this.ben.Delete();
            Assert.Equal(new[] { "start", "Ben Remove Tea", "Rows Remove Tea", "Ben Remove Jam", "Rows Remove Jam", "end" }, this.log);
            Assert.Equal(BcfRowState.Deleted, tea.GetRowState());
            Assert.Equal(new[] { this.anna }, this.dataSet.Tables["Customer"].Rows);
        }

        [Fact]
        public void RollbackRestoresEverythingAndRaisesNothing()
        {
            // Tea is added before the transaction, so the rollback must put it back under Anna.
            var tea = this.anna.AddOrder("Tea", 2);
            this.log.Clear();
            var transaction = this.dataSet.BeginTransaction();
            this.anna["City"].Value = "Oslo";
            tea.GetRelatedRowCell("CustomerOrders").ParentRow = this.ben;
            this.anna.Delete();
            var carl = this.dataSet.AddCustomer("Carl");
            // Rollback(null) is expected to take back the city, the move, the delete and Carl's
            // addition without raising any event, and to clear CurrentTransaction.
            transaction.Rollback(null);

            Assert.Empty(this.log);
            Assert.Null(this.dataSet.CurrentTransaction);
            Assert.Null(this.anna["City"].Value);
            Assert.Equal(new[] { this.anna, this.ben }, this.dataSet.Tables["Customer"].Rows);
            Assert.Equal(new[] { tea }, this.OrdersOf(this.anna));
            Assert.Empty(this.OrdersOf(this.ben));
            Assert.Same(this.anna, tea.GetRelatedRowCell("CustomerOrders").ParentRow);
            Assert.Equal(BcfRowState.Unchanged, this.anna.GetRowState());
            Assert.Equal(BcfRowState.Unchanged, tea.GetRowState());
            // Carl, added inside the rolled-back transaction, is left Detached.
            Assert.Equal(BcfRowState.Detached, carl.GetRowState());
            // The rolled-back transaction left nothing on the undo stack, so this Undo takes back
            // the earlier AddOrder of Tea, which empties Anna's orders.
            this.dataSet.Undo();
            Assert.Empty(this.OrdersOf(this.anna));
        }

        [Fact]
        public void UndoAndRedoRestoreValuesRowsAndParentLinksInOneReleaseEach()
        {
            var tea = this.anna.AddOrder("Tea", 2);
            var jam = this.anna.AddOrder("Jam", 1);
            // Four changes of different kinds in one transaction become a single undo step.
            var transaction = this.dataSet.BeginTransaction();
            tea["Amount"].Value = 5;
            tea.GetRelatedRowCell("CustomerOrders").ParentRow = this.ben;
            jam.Delete();
            var carl = this.dataSet.AddCustomer("Carl");
            transaction.Commit();
            // A fresh commit leaves nothing to redo.
            Assert.False(this.dataSet.CanRedo());

            this.log.Clear();
            // One Undo reverts all four changes. Amount goes back to 2, Tea and Jam return under
            // Anna in their old order, Carl is detached and Jam is Unchanged, all within a single
            // start.
            this.dataSet.Undo();
            Assert.Equal(2, tea["Amount"].Value);
            Assert.Equal(new[] { tea, jam }, this.OrdersOf(this.anna));
            Assert.Equal(new[] { this.anna, this.ben }, this.dataSet.Tables["Customer"].Rows);
            Assert.Equal(BcfRowState.Detached, carl.GetRowState());
            Assert.Equal(BcfRowState.Unchanged, jam.GetRowState());
            Assert.Equal(1, this.log.Count(entry => entry == "start"));
            Assert.True(this.dataSet.CanRedo());

            this.log.Clear();
            // Redo replays the items in recorded order, so the log shows Tea's move before Jam's
            // delete. Carl's re-add is in the Customer table, where no row handler is hooked.
            this.dataSet.Redo();
            Assert.Equal(5, tea["Amount"].Value);
            Assert.Equal(new[] { tea }, this.OrdersOf(this.ben));
            Assert.Empty(this.OrdersOf(this.anna));
            Assert.Equal(BcfRowState.Deleted, jam.GetRowState());
            Assert.Equal(new[] { this.anna, this.ben, carl }, this.dataSet.Tables["Customer"].Rows);
            Assert.Equal(new[] { "start", "Anna Remove Tea", "Ben Add Tea", "Anna Remove Jam", "Rows Remove Jam", "end" }, this.log);
        }

        [Fact]
        public void RefusedChangesThrowAndLeaveTheDataUnchanged()
        {
            var tea = this.anna.AddOrder("Tea", 2);
            // The shop data set's undo repository is a NavigationUndoRepository; its item count
            // shows whether a refused change pushed anything.
            var repository = (NavigationUndoRepository)this.dataSet.Behavior.UndoRepository;
            int undoItems = repository.UndoItemCount;
            this.log.Clear();

            // Each call breaks one rule: a wrong-typed amount, a null name, a value for Number,
            // the name Anna given to Ben, a second customer named Anna, and a new row with a
            // wrong-typed amount.
            Assert.Throws<BcfComputeException>(() => tea["Amount"].Value = "many");
            Assert.Throws<BcfComputeException>(() => this.anna["Name"].Value = null);
            Assert.Throws<BcfComputeException>(() => tea["Number"].Value = 1);
            Assert.Throws<BcfComputeException>(() => this.ben["Name"].Value = "Anna");
            Assert.Throws<BcfComputeException>(() => this.dataSet.AddCustomer("Anna"));
            Assert.Throws<BcfComputeException>(() => this.dataSet.Tables["Order"].AddNewRow(new Dictionary<string, object> { { "Amount", "many" } }));

            // Every refused change must leave the values, row counts, undo stack and log as they
            // were.
            Assert.Equal(2, tea["Amount"].Value);
            Assert.Equal("Anna", this.anna["Name"].Value);
            Assert.Equal("Ben", this.ben["Name"].Value);
            Assert.Null(tea["Number"].Value);
            Assert.Equal(2, this.dataSet.Tables["Customer"].Rows.Count);
            Assert.Single(this.dataSet.Tables["Order"].Rows);
            Assert.Equal(undoItems, repository.UndoItemCount);
            Assert.Empty(this.log);
        }

        [Fact]
        public void RowStatesFollowTheTransaction()
        {
            // Inside the transaction the rows are Added, Modified and Deleted. After the commit,
            // the added row becomes Normal, the modified one becomes Unchanged, and the deleted
            // one stays Deleted.
            var tea = this.anna.AddOrder("Tea", 2);
            var transaction = this.dataSet.BeginTransaction();
            var carl = this.dataSet.AddCustomer("Carl");
            this.anna["City"].Value = "Oslo";
            tea.Delete();
            Assert.Equal(BcfRowState.Added, carl.GetRowState());
            Assert.Equal(BcfRowState.Modified, this.anna.GetRowState());
            Assert.Equal(BcfRowState.Deleted, tea.GetRowState());
            transaction.Commit();
            Assert.Equal(BcfRowState.Normal, carl.GetRowState());
            Assert.Equal(BcfRowState.Unchanged, this.anna.GetRowState());
            Assert.Equal(BcfRowState.Deleted, tea.GetRowState());
            // A row made by CreateNewRow and never added is Detached.
            Assert.Equal(BcfRowState.Detached, this.dataSet.Tables["Customer"].CreateNewRow().GetRowState());
        }

        [Fact]
        public void NavigationDataSetCopiesItsRowsAndLinks()
        {
            // The view row and the navigation rows are linked both ways: the root gets the view as
            // its AllSourcesRow, and the branch becomes a child of both the root and the view.
            var navigation = new BcfNavigationHelperDataSet();
            var view = navigation.BcfViewTable.AddNewRow(null);
            var transaction = navigation.BeginTransaction();
            var root = navigation.BcfNavigationTable.AddNewRow(new Dictionary<string, object> { { "Key", "Customers" } });
            root.AllSourcesRow = view;
            var branch = navigation.BcfNavigationTable.AddNewRow(new Dictionary<string, object> { { "Key", "Orders" } });
            root.AddSourcesRow(branch);
            view.AddAllSourcesRow(branch);
            transaction.Commit();
            // ViewState is set after the commit; the copy is expected to hold the same array
            // instance.
            var state = new object[] { 1 };
            view.ViewState = state;

            // The copy keeps row order and links its rows to each other: the copied branch's
            // SourcesRow is the copied root, and its AllSourcesRow is the copied view.
            var copy = navigation.Copy();
            Assert.Equal(new[] { "Customers", "Orders" }, copy.BcfNavigationTable.Select(row => row.Key));
            Assert.Equal("Customers", copy.BcfNavigationTable.Last().SourcesRow.Key);
            Assert.Same(copy.BcfViewTable.First(), copy.BcfNavigationTable.Last().AllSourcesRow);
            Assert.Same(state, copy.BcfViewTable.First().ViewState);
        }
    }
}
