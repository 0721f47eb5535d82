/*
 * Keeps a bindable, read-only list of view items for those validation results of a view manager's
 * data set that pass a filter. The constructor fills the list and then subscribes to result
 * changes and to the manager's disposal. Add, remove and modify events then update single items
 * and raise matching list-changed notifications, while sorting and ApplyFilter rebuild the whole
 * list from the data set and raise one reset. Each item is made by the abstract factory and
 * initialized before it enters the list, and it is cleaned up when it leaves the list or when the
 * list is disposed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// BcfValidatorResultTableView provides a tabular view over a <see cref="BcfDataSet"/>s validation results.
    /// </summary>
    public abstract class BcfValidatorResultTableView<TValidatorResultView>
        : BindingList<TValidatorResultView>, IDisposable, IBindingListView
        where TValidatorResultView : BcfValidatorResultView
    {
        private readonly BcfViewManager viewManagerField;
        private readonly Func<BcfValidatorResult, bool> filterFunctionField;
        private bool disposedField;
        /// <summary>
        /// Null means unsorted; IsSortedCore and the insertion position both depend on it.
        /// </summary>
        private ListSortDescriptionCollection sortsField;

        /// <summary>
        /// Designed to be implemented as an automatically-implemented factory method
        /// instantiating a BcfValidatorResultView of a derived type.
        /// </summary>
        public abstract TValidatorResultView CreateValidatorResultView(BcfValidatorResult result);

        /// <summary>
        /// Constructor.
        /// </summary>
        protected BcfValidatorResultTableView(BcfViewManager viewManager,
                                              Func<BcfValidatorResult, bool> filterFunction = null)
        {
            if (viewManager == null)
                throw new ArgumentNullException("viewManager");

            // A null filter becomes one that accepts every result, so the filter field is never
            // null when the handlers call it.
            if (filterFunction == null)
                filterFunction = vr => true;

            viewManagerField = viewManager;
            filterFunctionField = filterFunction;

            // Binding clients may not edit, add or remove items, because the list only mirrors the
            // data set's results.
            AllowEdit = false;
            AllowNew = false;
            AllowRemove = false;

            FillList();
            WireUp();
        }

        private void FillList()
        {
            foreach (var result in viewManagerField.DataSet.ValidationResults)
            {
                if (filterFunctionField(result))
                {
                    // False puts the item straight into Items, so a bulk fill raises no ItemAdded
                    // notification per item. SortInternal raises a single reset afterwards.
                    InsertValidatorResult(CreateResultViewItem(result), false);
                }
            }
        }

        private TValidatorResultView CreateResultViewItem(BcfValidatorResult result)
        {
            var resultView = CreateValidatorResultView(result);
            // Initialize runs before the item can be seen in the list.
            resultView.Initialize();
            return resultView;
        }

        private int InsertValidatorResult(TValidatorResultView result, bool fireListChanged)
        {
            var idx = FindRowIndexForInsert(result);

            // InsertItem raises ItemAdded through BindingList, while Items.Insert stays silent.
            if (fireListChanged)
                InsertItem(idx, result);
            else
                Items.Insert(idx, result);

            return idx;
        }

        private int FindRowIndexForInsert(TValidatorResultView resultView)
        {
            // An unsorted list appends. A sorted list inserts before the first item that compares
            // greater, so the new item goes after equal ones: with values 1, 3, 3, 5, a new 3 goes
            // to index 3, just before 5.
            int index = Count; // default to end of list

            if (IsSortedCore)
            {
                // The comparer is rebuilt from the current sort descriptions on every insert.
                var comparer = new BcfListSortComparer<TValidatorResultView>(SortDescriptions);

                for (int i = 0; i < Count; i++)
                {
                    var row = Items[i];
                    // The comparer returns -1, 0 or 1, so a result of 1 means "greater".
                    if (comparer.Compare(row, resultView) == 1)
                    {
                        index = i;
                        break;
                    }
                }
            }

            return index;
        }

        #region Sort and Filter Implementation

        protected override bool SupportsSortingCore
        {
            get { return true; }
        }

        protected override bool IsSortedCore
        {
            get { return (sortsField != null); }
        }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            // A single-property sort replaces any earlier sort descriptions.
            sortsField = new ListSortDescriptionCollection(new[] { new ListSortDescription(prop, direction), });
            SortInternal();
        }

        protected override void RemoveSortCore()
        {
            sortsField = null;
            SortInternal();
        }

        /// <summary>
        /// The filter function is fixed at construction, so this only checks it again against the
        /// data set's current results by rebuilding the list.
        /// </summary>
        public void ApplyFilter()
        {
            SortInternal();
        }

        private void SortInternal()
        {
            // Existing item views are discarded and new ones created. FillList places each one at
            // its sorted position, so the order comes from insertion and any references held to
            // old items stop being current.
            var workbench = Items.ToList();
            Items.Clear();
            workbench.ForEach(i => i.Cleanup());
            FillList();

            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        #endregion

        #region Event Handling

        private void WireUp()
        {
            viewManagerField.DataSet.ValidationResults.ValidatorCellContentCollectionChanged += ValidationResults_ValidatorCellContentCollectionChanged;
            viewManagerField.Disposed += viewManagerField_Disposed;
        }

        private void UnWire()
        {
            viewManagerField.DataSet.ValidationResults.ValidatorCellContentCollectionChanged -= ValidationResults_ValidatorCellContentCollectionChanged;
            viewManagerField.Disposed -= viewManagerField_Disposed;
        }

        private void viewManagerField_Disposed(object sender, EventArgs e)
        {
            // Disposing the view manager disposes this list, which removes both event
            // subscriptions.
            Dispose();
        }

        private void ValidationResults_ValidatorCellContentCollectionChanged(object sender, BcfValidatorResultCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case BcfValidatorResultCollectionChangeAction.Add:
                    if (filterFunctionField(e.ValidatorResult))
                    {
                        InsertValidatorResult(CreateResultViewItem(e.ValidatorResult), true);
                    }
                    break;

                case BcfValidatorResultCollectionChangeAction.Remove:
                    {
                        // Items are matched by validator cell equality, not by result identity,
                        // and only the first match is removed.
                        TValidatorResultView resultViewItem = Items.FirstOrDefault(i => i.GetValidatorCell().Equals(e.ValidatorResult.CellContent.ValidatorCell));
                        if (resultViewItem != null)
                        {
                            var idx = IndexOf(resultViewItem);
                            // Removing through Items raises no event by itself, so ItemDeleted is
                            // raised below with the old index.
                            Items.RemoveAt(idx);
                            resultViewItem.Cleanup();
                            OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, idx, idx));
                        }
                    }
                    break;

                case BcfValidatorResultCollectionChangeAction.Modify:
                    {
                        TValidatorResultView resultViewItem = Items.FirstOrDefault(i => i.GetValidatorCell().Equals(e.ValidatorResult.CellContent.ValidatorCell));
                        // The modified result passes the filter again: it is added when it was
                        // not listed, and removed when it no longer passes.
                        if (resultViewItem == null)
                        {
                            // The Add case checks the filter again, so a result that is not listed
                            // and still fails the filter stays out.
                            goto case BcfValidatorResultCollectionChangeAction.Add;
                        }
                        else if (!filterFunctionField(e.ValidatorResult))
                        {
                            // The Remove case looks the item up again by its validator cell.
                            goto case BcfValidatorResultCollectionChangeAction.Remove;
                        }
                        else
                        {
                            // The new item takes the old one's index. Its sort position is not
                            // recomputed here.
                            var idx = IndexOf(resultViewItem);
                            // result has been modified somehow, but the items list does not combine informations.
                            Items[idx] = CreateResultViewItem(e.ValidatorResult);
                            // The old item is cleaned up only after its replacement is in the
                            // list.
                            resultViewItem.Cleanup();
                            OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, idx));
                        }
                    }
                    break;
            }
        }
        #endregion

        #region Passthrough Facade
        public BcfViewManager GetViewManager()
        {
            return viewManagerField;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// IDisposable Implementation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Features classic Dispose pattern. Usually you won't have to
        /// override it, as all managed references are disposed.
        ///
        /// If necessary, ensure that you follow the classic dispose pattern:
        /// http://msdn.microsoft.com/en-us/library/b1yfkh5e(v=VS.100).aspx
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // UnWire and item cleanup run once. Later Dispose calls, and any call with
                // disposing false, do nothing more.
                if (!disposedField)
                {
                    UnWire();
                    // Item views are cleaned up as when they leave the list.
                    foreach (TValidatorResultView item in Items)
                    {
                        item.Cleanup();
                    }
                }
                disposedField = true;
            }
        }
        #endregion

        #region IBindingListView Implementation
        public void ApplySort(ListSortDescriptionCollection sorts)
        {
            // Accepts several sort columns at once, and a null collection makes the list unsorted.
            sortsField = sorts;
            SortInternal();
        }

        void IBindingListView.RemoveFilter()
        {
            // do nothing
        }

        /// <summary>
        /// Filter strings are ignored, and SupportsFiltering reports false. Filtering happens only
        /// through the constructor's filter function.
        /// </summary>
        string IBindingListView.Filter
        {
            get { return string.Empty; }
            set { /* do nothing */ }
        }

        public ListSortDescriptionCollection SortDescriptions
        {
            get { return sortsField; }
        }

        bool IBindingListView.SupportsAdvancedSorting
        {
            get { return true; }
        }

        bool IBindingListView.SupportsFiltering
        {
            get { return false; }
        }
        #endregion
    }

    /// <summary>
    /// Concrete list whose items are plain BcfValidatorResultView instances.
    /// </summary>
    public class BcfValidatorResultTableView : BcfValidatorResultTableView<BcfValidatorResultView>
    {
        public BcfValidatorResultTableView(BcfViewManager viewManager, Func<BcfValidatorResult, bool> filterFunction = null)
            : base(viewManager, filterFunction)
        {
        }

        public override BcfValidatorResultView CreateValidatorResultView(BcfValidatorResult result)
        {
            return new BcfValidatorResultView(result);
        }
    }
}
