/*
 * Checks how results from a validator on Order reach the view layer. It covers per-column errors
 * on a row view, validator result lists with their filters, sorting and change events, and the
 * data set's result collection across edits, deletes and undo. RowValidator wraps a delegate.
 * OrderResultView exposes the validated row's Item and Amount so a typed result list can sort by
 * them. xUnit builds a fresh instance for each test, so every test starts from a new data set
 * holding customer Anna.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelbeBex.BusinessModel;
using Xunit;

namespace MelbeBex.ViewModel.Forms.Tests
{
    /// <summary>
    /// A caller's validator: the given check over the named column.
    /// </summary>
    internal sealed class RowValidator : BcfValidatorBase
    {
        /// <summary>
        /// Returns null when the row is valid, as the validator below does for positive amounts.
        /// </summary>
        private readonly Func<BcfRow, BcfValidatorMessage> checkField;

        public RowValidator(string columnName, Func<BcfRow, BcfValidatorMessage> check)
            : base(columnName)
        {
            this.checkField = check;
        }

        protected override BcfValidatorMessage Validate(BcfRow row)
        {
            return this.checkField(row);
        }
    }

    public class OrderResultView : BcfValidatorResultView
    {
        public OrderResultView(BcfValidatorResult result)
            : base(result)
        {
        }

        public string Item
        {
            // Reads the live row, so a sort by Item sees the row's current value.
            get { return (string)this.GetValidatingRow()["Item"].Value; }
        }

        public short Amount
        {
            // Amount is stored as a boxed int, which cannot be unboxed straight to short, so it is
            // unboxed to int first and then narrowed.
            get { return (short)(int)this.GetValidatingRow()["Amount"].Value; }
        }
    }

    public class OrderResultTableView : BcfValidatorResultTableView<OrderResultView>
    {
        public OrderResultTableView(BcfViewManager viewManager)
            : base(viewManager)
        {
        }

        /// <summary>
        /// The base list calls this for each result, so its items are OrderResultView and their
        /// Item and Amount properties can be sorted on.
        /// </summary>
        public override OrderResultView CreateValidatorResultView(BcfValidatorResult result)
        {
            return new OrderResultView(result);
        }
    }

    public class ValidationTests
    {
        /// <summary>
        /// An order's amount must be positive; the message's form depends on the item.
        /// </summary>
        private readonly BcfDataSet dataSet = Shop.Create(new RowValidator("Amount", row =>
        {
            if ((int)row["Amount"].Value > 0)
            {
                return null;
            }
            switch ((string)row["Item"].Value)
            {
                // No parameters are passed, and the tests expect the text shown verbatim as "no
                // {amount}".
                case "Jam": return new BcfValidatorMessage("no {amount}");
                // Refers to index 1 with only one parameter, which the tests expect to surface as
                // the message "formatting '{1}' failed".
                case "Bad": return new BcfValidatorMessage("{1}", row["Amount"].Value);
                // For Tea with amount -1 this yields "Tea is -1".
                default: return new BcfValidatorMessage("{0} is {1}", row["Item"].Value, row["Amount"].Value);
            }
        }));

        private readonly BcfRow anna;

        public ValidationTests()
        {
            this.anna = this.dataSet.AddCustomer("Anna");
        }

        [Fact]
        public void RowViewErrorsFollowTheValidator()
        {
            this.anna.AddOrder("Tea", 2);
            var manager = new BcfViewManager(this.dataSet);
            var rowView = ((BcfCommonTableView)manager.DefaultViews["Order"])[0];
            var changes = new List<string>();
            rowView.ErrorsChanged += (s, e) => changes.Add(e.PropertyName);

            // The string "-1" is converted to the int column type before validation runs.
            rowView.SetValue("Amount", "-1");
            // A single ErrorsChanged for Amount, with no event for other columns.
            Assert.Equal(new[] { "Amount" }, changes);
            Assert.True(rowView.GetHasErrors());
            Assert.Equal("Tea is -1", ((IDataErrorInfo)rowView)["Amount"]);
            Assert.Equal(new[] { "Tea is -1" }, rowView.GetErrors("Amount").Cast<string>());
            Assert.Single(rowView.GetValidationTags("Amount"));
            Assert.Empty(rowView.GetValidationTags("Item"));
            // A column without errors reports an empty string, not null.
            Assert.Equal(string.Empty, ((IDataErrorInfo)rowView)["Item"]);

            // Clearing the error raises a second ErrorsChanged for Amount.
            rowView.SetValue("Amount", 3);
            Assert.Equal(new[] { "Amount", "Amount" }, changes);
            Assert.False(rowView.GetHasErrors());
            Assert.Equal(string.Empty, rowView.GetColumnError("Amount"));
        }

        [Fact]
        public void ResultListFollowsFormatsSortsAndIsDisposedWithItsManager()
        {
            // The invalid order exists before the manager, so the lists must pick up results that
            // already exist.
            var tea = this.anna.AddOrder("Tea", -1);
            var manager = new BcfViewManager(this.dataSet);
            var all = new BcfValidatorResultTableView(manager);
            // Filters on the validated row's Item, so only Jam's result passes.
            var jamOnly = new BcfValidatorResultTableView(manager, result => (string)result.CellContent.ValidatorCell.ValidatingRow["Item"].Value == "Jam");
            var changes = new List<string>();
            all.ListChanged += (s, e) => changes.Add(e.ListChangedType + " " + e.NewIndex);
            Assert.Equal(new[] { "Tea is -1" }, all.Select(view => view.MessageText));
            Assert.Empty(jamOnly);

            var jam = this.anna.AddOrder("Jam", 0);
            var bad = this.anna.AddOrder("Bad", 0);
            // Unsorted results keep creation order: Tea, then Jam, then Bad.
            Assert.Equal(new[] { "Tea is -1", "no {amount}", "formatting '{1}' failed" }, all.Select(view => view.MessageText));
            Assert.Same(jam, jamOnly.Single().GetValidatingRow());
            tea["Amount"].Value = -2;
            jam["Amount"].Value = 4;
            // Trace: Jam added at 1, Bad at 2, Tea's message changes in place at 0, and fixing Jam
            // removes the result at index 1.
            Assert.Equal(new[] { "ItemAdded 1", "ItemAdded 2", "ItemChanged 0", "ItemDeleted 1" }, changes);
            Assert.Equal("Tea is -2", all[0].MessageText);
            Assert.Equal(new[] { tea["Amount"] }, all[0].GetCellsTagged());
            Assert.Empty(jamOnly);

            Assert.True(((IBindingList)all).SupportsSorting);
            var messageText = TypeDescriptor.GetProperties(typeof(BcfValidatorResultView))["MessageText"];
            ((IBindingList)all).ApplySort(messageText, ListSortDirection.Ascending);
            // The expected order puts the Bad message, which starts with "formatting", before "Tea
            // is -2".
            Assert.Equal(new[] { "Bad", "Tea" }, all.Select(view => view.GetValidatingRow()["Item"].Value));
            this.anna.AddOrder("Cake", -1);
            // "Cake is -1" is placed by the active sort rather than appended.
            Assert.Equal(new[] { "Cake", "Bad", "Tea" }, all.Select(view => view.GetValidatingRow()["Item"].Value));
            ((IBindingList)all).RemoveSort();
            // Removing the sort restores creation order.
            Assert.Equal(new[] { "Tea", "Bad", "Cake" }, all.Select(view => view.GetValidatingRow()["Item"].Value));

            var byItem = new OrderResultTableView(manager);
            var properties = TypeDescriptor.GetProperties(typeof(OrderResultView));
            this.anna.AddOrder("Cake", -3);
            byItem.ApplySort(new ListSortDescriptionCollection(new[]
            {
                new ListSortDescription(properties["Item"], ListSortDirection.Descending),
                new ListSortDescription(properties["MessageText"], ListSortDirection.Ascending),
            }));
            // Item descending gives Tea, Cake, Cake, Bad, and the two Cakes are ordered by message
            // ascending, so -1 comes before -3.
            Assert.Equal(new[] { "Tea is -2", "Cake is -1", "Cake is -3", "formatting '{1}' failed" }, byItem.Select(view => view.MessageText));

            // After Dispose the list stops following: the new invalid Milk order raises nothing
            // and the count stays 4.
            manager.Dispose();
            changes.Clear();
            this.anna.AddOrder("Milk", 0);
            Assert.Empty(changes);
            Assert.Equal(4, all.Count);
        }

        [Fact]
        public void AShortPropertySortsTheResultListInOrder()
        {
            // The repeated -20 checks that equal keys both stay in the sorted list.
            foreach (var amount in new[] { -20, -10, -30, -20 })
            {
                this.anna.AddOrder("Tea", amount);
            }
            var byAmount = new OrderResultTableView(new BcfViewManager(this.dataSet));
            ((IBindingList)byAmount).ApplySort(TypeDescriptor.GetProperties(typeof(OrderResultView))["Amount"], ListSortDirection.Ascending);
            // Added after the sort, -25 must be inserted between -30 and -20.
            this.anna.AddOrder("Tea", -25);
            Assert.Equal(new short[] { -30, -25, -20, -20, -10 }, byAmount.Select(view => view.Amount));
        }

        [Fact]
        public void ResultsStayForAnEqualMessageAndAreRemovedWithTheirRow()
        {
            var tea = this.anna.AddOrder("Tea", -1);
            var first = this.dataSet.ValidationResults.Single();
            var actions = new List<BcfValidatorResultCollectionChangeAction>();
            this.dataSet.ValidationResults.ValidatorCellContentCollectionChanged += (s, e) => actions.Add(e.Action);

            // Writing a value that yields an equal message keeps the same result object and raises
            // no collection action.
            tea["Amount"].Value = -1;
            Assert.Empty(actions);
            Assert.Same(first, this.dataSet.ValidationResults.Single());

            // Deleting Anna cascades to the order, which removes its result and its validation
            // tags.
            this.anna.Delete();
            Assert.Empty(this.dataSet.ValidationResults);
            Assert.Empty(tea.GetValidationTags());
            // Undo brings the order back, and its result is added again.
            this.dataSet.Undo();
            Assert.Equal("Tea is -1", string.Format(this.dataSet.ValidationResults.Single().CellContent.Message.FormatString, this.dataSet.ValidationResults.Single().CellContent.Message.FormatParameters));
            // The only actions recorded are one Remove from the delete and one Add from the undo.
            Assert.Equal("Remove Add", string.Join(" ", actions));
        }
    }
}
