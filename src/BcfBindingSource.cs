/*
 * Keeps one node of a tree of navigation cursors over business tables in step with a WinForms
 * CurrencyManager. A root source lists the rows of a table's default view. A child source lists
 * only the rows in the child view of its parent's current row. Setting CurrentRowView runs
 * SetCurrentRowView, which records the row on the NavigationRow, makes each child refilter through
 * Update, resyncs the CurrencyManager and raises Navigated. The field currentNavigationKindField
 * marks a running navigation; while it is Restore, the list and position handlers leave the
 * current row alone. lastGoodPosition remembers the last valid position so a deletion can fall
 * back to a neighbouring row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelbeBex.BusinessModel;
using MelbeBex.ViewModel.Forms.Navigation;

namespace MelbeBex.ViewModel.Forms
{
    [ToolboxItem(false)]
    public class BcfBindingSource : IBcfModelObject, IComponent, IDisposable
    {
        /// <summary>
        /// Owner of the data set, default views and custom views; also used to remove child sources
        /// and to run navigations.
        /// </summary>
        private readonly BcfHierarchicalViewManager viewManagerField;
        private readonly BcfBindingSource parentBindingSourceField;
        /// <summary>
        /// Mutable list of children; children add themselves here in their constructor and remove
        /// themselves in UnWire, while callers only see the read-only wrapper below.
        /// </summary>
        private readonly List<BcfBindingSource> childBindingSourcesInternalField;
        private readonly ReadOnlyCollection<BcfBindingSource> childBindingSourcesField;
        private readonly BcfTable tableField;
        private readonly BcfTableViewBase listField;
        private bool disposedField;
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        internal readonly BcfNavigationRow NavigationRow;
        private BcfTableViewBase currentTableViewField;
        private BcfRowView currentRowViewField;
        private EventHandler<BcfViewManagerNavigatedEventArgs> navigatedField;
        /// <summary>
        /// Kind of navigation Update is running, or null when none is; Restore makes
        /// ListFieldListChanged and CurrencyManagerPositionChanged skip moving the current row.
        /// </summary>
        private BcfViewManagerNavigation? currentNavigationKindField;
        private readonly CurrencyManager currencyManagerField;
        private readonly BcfRelation relationField;
        private readonly string nameField;
        /// <summary>
        /// Position of the last non-null current row, used after a deletion to choose a nearby row.
        /// </summary>
        private int lastGoodPosition;
        /// <summary>
        /// Set only while a filter is being applied and the view has more than 10 rows, so
        /// RowViewFilter can use hashed lookups; it is null at all other times.
        /// </summary>
        private HashSet<BcfRowView> tempFilterField;

        protected BcfBindingSource(BcfBindingSourceBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }

            // The navigation row's key becomes the Name, which the collection also uses to order
            // restores.
            this.nameField = builder.BcfNavigationRow.Key;
            this.NavigationRow = builder.BcfNavigationRow;
            this.viewManagerField = builder.ViewManager;
            this.parentBindingSourceField = builder.ParentBindingSource;
            // DataMember is a relation name for a child, looked up among the parent table's
            // ParentRelations to reach the child table, and a table name for a root.
            this.tableField = this.parentBindingSourceField != null ? this.parentBindingSourceField.Table.ParentRelations[builder.DataMember].ChildTable : this.ViewManager.DataSet.Tables[builder.DataMember];
            this.relationField = this.parentBindingSourceField != null ? this.ViewManager.DataSet.Relations[builder.DataMember] : null;
            this.childBindingSourcesInternalField = new List<BcfBindingSource>();
            this.childBindingSourcesField = new ReadOnlyCollection<BcfBindingSource>(this.childBindingSourcesInternalField);
            if (this.ParentBindingSource != null)
            {
                this.ParentBindingSource.childBindingSourcesInternalField.Add(this);
            }
            if (this.ParentBindingSource == null)
            {
                this.currentTableViewField = this.ViewManager.DefaultViews[this.Table.Name];
                // A snapshot of more than 10 rows is hashed so that filtering the new custom view
                // does not scan the view once per row; it is cleared right after.
                this.tempFilterField = this.CurrentTableView.Count > 10 ? new HashSet<BcfRowView>(this.CurrentTableView.BcfRowViews) : null;
                this.listField = this.ViewManager.CreateCustomView(
                                   this.Table.Name,
                                   this.RowViewFilter);
                this.tempFilterField = null;
            }
            else
            {
                // CurrentTableView is still null here, so RowViewFilter rejects every row until
                // Update chooses a view and applies the filter again.
                this.listField = this.ViewManager.CreateCustomView(
                                   this.Relation.ChildTable.Name,
                                   this.RowViewFilter);
                // Picks the child view of the parent's current row and the initial current row
                // before any CurrencyManager exists.
                this.Update(BcfViewManagerNavigation.Normal);
                this.ViewManager.EventsReleaseEnd += this.ViewManagerEventsReleaseEnd;
            }
            // Subscribed ahead of the CurrencyManager, so a Reset moves the position to the current
            // row before the CurrencyManager reports it (Mono reports a position on every Reset).
            this.listField.ListChanged += this.ListFieldListChanged;
            // A fresh BindingContext gives this source its own CurrencyManager over List, separate
            // from any form's context.
            var currencyManager = (CurrencyManager)new BindingContext()[this.List];
            currencyManager.PositionChanged += this.CurrencyManagerPositionChanged;
            currencyManager.BindingComplete += this.CurrencyManagerBindingComplete;
            this.currencyManagerField = currencyManager;
            // The first row is current for a non-empty list; an empty list leaves the current row
            // null, and the setter ignores this if Update already chose the same row.
            this.CurrentRowView = this.List.Count != 0 ? this.List.GetRowViewAt(0) : null;
        }

        private void UnWire()
        {
            this.ViewManager.EventsReleaseEnd -= this.ViewManagerEventsReleaseEnd;
            // Works over a snapshot, so children that leave childBindingSourcesInternalField while
            // being removed do not disturb the loop.
            foreach (var item in this.ChildBindingSources.ToList())
            {
                this.ViewManager.RemoveBindingSource(item);
            }
            // A disposed branch leaves its parent, so the parent's navigation no longer updates it.
            if (this.ParentBindingSource != null)
            {
                this.ParentBindingSource.childBindingSourcesInternalField.Remove(this);
            }
        }

        private void ListFieldListChanged(object sender, ListChangedEventArgs e)
        {
            if (this.currentNavigationKindField == BcfViewManagerNavigation.Restore)
            {
                return;
            }
            // After a deletion, the row now at the last good position becomes current; for
            // example, with lastGoodPosition 5 and 5 rows left, it is clamped to index 4. An
            // emptied list gives -1 and keeps the current row.
            if ((e.ListChangedType == ListChangedType.ItemDeleted))
            {
                var position = this.lastGoodPosition;
                if (position >= this.List.Count)
                {
                    position = this.List.Count - 1;
                }
                BcfRowView newCurrentRowView = null;
                if (position >= 0 && position <= this.List.Count)
                {
                    newCurrentRowView = this.List.GetRowViewAt(position);
                }
                if (newCurrentRowView != null)
                {
                    this.CurrentRowView = newCurrentRowView;
                }
            }
            else if (e.ListChangedType == ListChangedType.Reset)
            {
                // when the list is reset, ensure we are synchronized to the correct location given a sort may have occurred
                this.AdjustCurrencyManager();
            }
        }

        /// <summary>
        /// Rows moved between parents leave the table's rows as they are, so once a release has
        /// ended the list is filtered again where it no longer holds exactly the children of the
        /// parent's current row; a current row that left it gives way to the default active row.
        /// </summary>
        private void ViewManagerEventsReleaseEnd(object sender, EventArgs e)
        {
            // Refiltering is skipped when every real row in the list still passes the filter and
            // every non-virtual row of the current table view is listed.
            if (this.List.Items.All(rowView => rowView.IsVirtual() || rowView.IsFakeRowView() || this.RowViewFilter(rowView)) &&
                this.CurrentTableView.BcfRowViews.All(rowView => rowView.IsVirtual() || this.List.Items.Contains(rowView)))
            {
                return;
            }
            this.List.ApplyFilter(true);
            if (!this.List.Items.Contains(this.CurrentRowView))
            {
                this.CurrentRowView = this.GetDefaultActiveRowViewInternal();
            }
        }

        /// <summary>
        /// Filter for the custom view: a row passes only if it belongs to CurrentTableView, checked
        /// against the hashed snapshot when one exists; with no current view, no row passes.
        /// </summary>
        private bool RowViewFilter(BcfRowView rowView)
        {
            if (this.tempFilterField != null)
            {
                return this.tempFilterField.Contains(rowView);
            }
            return this.CurrentTableView != null && this.CurrentTableView.BcfRowViews.Contains(rowView);
        }

        public string Name
        {
            get
            {
                return this.nameField;
            }
        }

        protected BcfTableViewBase CurrentTableView
        {
            get
            {
                return this.currentTableViewField;
            }
        }

        public BcfRowView CurrentRowView
        {
            get
            {
                return this.currentRowViewField;
            }
            set
            {
                if (this.IsDisposed)
                {
                    throw ExceptionBuilder.ObjectDisposed(typeof(BcfBindingSource).Name);
                }
                // Assigning the current row again does nothing, so children, CurrencyManager and
                // Navigated are not touched.
                if (value == this.currentRowViewField)
                {
                    return;
                }
                // Null is accepted only for an empty list, so a non-empty list always keeps a
                // current row.
                if (value == null && this.listField.Count != 0)
                {
                    return;
                }

                // Without an open transaction on the data set, the assignment is repeated inside
                // ViewManager.PerformNavigation; SetCurrentRowView runs only once this setter
                // finds a current transaction.
                if (this.NavigationRow.GetTable().DataSet.CurrentTransaction == null)
                {
                    this.ViewManager.PerformNavigation(() => this.CurrentRowView = value);
                    return;
                }
                this.SetCurrentRowView(value, BcfViewManagerNavigation.Normal);
            }
        }

        /// <summary>
        /// The shared step of every navigation. Only a Normal navigation stores weak references to
        /// the new row view and row on NavigationRow, so a restore reads the saved choice without
        /// overwriting it. Children then refilter with the same kind before the CurrencyManager is
        /// resynced, and Navigated is raised last.
        /// </summary>
        private void SetCurrentRowView(BcfRowView value, BcfViewManagerNavigation navigationKind)
        {
            this.currentRowViewField = value;
            if (navigationKind == BcfViewManagerNavigation.Normal)
            {
                this.NavigationRow.RowView = this.CurrentRowView != null ? new WeakReference<BcfRowView>(this.CurrentRowView) : null;
                this.NavigationRow.Row = this.CurrentRow != null ? new WeakReference<BcfRow>(this.CurrentRow) : null;
            }
            foreach (var item in this.childBindingSourcesInternalField)
            {
                item.Update(navigationKind);
            }
            this.AdjustCurrencyManager();
            this.OnNavigated(new BcfViewManagerNavigatedEventArgs(navigationKind));
        }

        /// <summary>
        /// Moves the CurrencyManager only when it has a valid position and its Current differs from
        /// currentRowViewField; the new position is the current row's index in List.Items, or -1
        /// when there is no current row.
        /// </summary>
        private void AdjustCurrencyManager()
        {
            // this synchronizes currency manager to selected row even if sort
            if (this.CurrencyManager != null &&
                this.CurrencyManager.Count != 0 &&
                this.CurrencyManager.Position != -1 &&
                this.CurrencyManager.Position < this.CurrencyManager.Count)
            {
                if (this.CurrencyManager.Current != this.currentRowViewField)
                {
                    var position = this.CurrentRowView != null ? this.List.Items.IndexOf(this.CurrentRowView) : -1;
                    this.CurrencyManager.Position = position;
                }
            }
        }

        /// <summary>
        /// Lock-free subscription: the delegate is combined from a snapshot, and the swap is
        /// retried if another thread replaced navigatedField in between.
        /// </summary>
        public event EventHandler<BcfViewManagerNavigatedEventArgs> Navigated
        {
            add
            {
                EventHandler<BcfViewManagerNavigatedEventArgs> prev;
                EventHandler<BcfViewManagerNavigatedEventArgs> newEvent;
                do
                {
                    prev = this.navigatedField;
                    newEvent = (EventHandler<BcfViewManagerNavigatedEventArgs>)Delegate.Combine(prev, value);
                }
                while (Interlocked.CompareExchange(ref this.navigatedField, newEvent, prev) != prev);
            }
            remove
            {
                EventHandler<BcfViewManagerNavigatedEventArgs> prev;
                EventHandler<BcfViewManagerNavigatedEventArgs> newEvent;
                do
                {
                    prev = this.navigatedField;
                    newEvent = (EventHandler<BcfViewManagerNavigatedEventArgs>)Delegate.Remove(prev, value);
                }
                while (Interlocked.CompareExchange(ref this.navigatedField, newEvent, prev) != prev);
            }
        }

        protected virtual void OnNavigated(BcfViewManagerNavigatedEventArgs e)
        {
            // Reads the field once so a concurrent unsubscribe cannot null it between the check
            // and the call.
            var eh = this.navigatedField;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        /// <summary>
        /// Passing Restore as the kind leaves the saved NavigationRow references as they are and
        /// makes children restore their own saved rows.
        /// </summary>
        internal void Restore()
        {
            var rowViewToUse = this.GetRowViewToRestore();
            this.SetCurrentRowView(rowViewToUse, BcfViewManagerNavigation.Restore);
        }

        /// <summary>
        /// Tries, in order, the saved row view if still alive, the row view of the saved row if
        /// that row is in Normal state, each only while the list holds it, the current row view if
        /// still listed, and finally the first row; returns null for an empty list.
        /// </summary>
        private BcfRowView GetRowViewToRestore()
        {
            // check weak reference
            BcfRowView rowView = null;
            if (this.NavigationRow.RowView != null)
            {
                // The weak reference may be empty, or its row may no longer be alive or listed;
                // either case moves on to the saved row.
                this.NavigationRow.RowView.TryGetTarget(out rowView);
                if (rowView != null && (!rowView.IsAlive() || this.List.IndexOf(rowView) == -1))
                {
                    rowView = null;
                }
            }
            if (rowView == null && this.NavigationRow.Row != null)
            {
                BcfRow row = null;
                this.NavigationRow.Row.TryGetTarget(out row);
                if (row != null && row.GetRowState() == BcfRowState.Normal)
                {
                    rowView = this.List.GetContainedRowView(row);
                }
            }

            if (rowView == null && this.List.Count != 0)
            {
                if (this.List.IndexOf(this.CurrentRowView) != -1)
                {
                    rowView = this.CurrentRowView;
                }
                else
                {
                    rowView = this.List.GetRowViewAt(0);
                }
            }

            return rowView;
        }

        /// <summary>
        /// True when Restore would pick a different row from the one now current, including when
        /// one of the two is null.
        /// </summary>
        internal bool RequiresRestore()
        {
            return this.CurrentRowView != this.GetRowViewToRestore();
        }

        /// <summary>
        /// Refilters a child after its parent's current row changed. If another navigation kind is
        /// already running, that outer kind stays in the field while this call runs, and the
        /// finally block restores the previous value. Nothing happens when the chosen view is the
        /// one already in use; otherwise a Normal navigation takes the default active row, and a
        /// Restore navigation takes the saved row.
        /// </summary>
        private void Update(BcfViewManagerNavigation navigationKind)
        {
            if (this.ParentBindingSource == null)
            {
                return; // see constructor - parent is set when this method gets called
            }
            var oldValue = this.currentNavigationKindField;
            this.currentNavigationKindField = navigationKind;
            if (oldValue.HasValue && this.currentNavigationKindField != oldValue)
            {
                this.currentNavigationKindField = oldValue;
            }
            try
            {
                BcfTableViewBase view = null;
                if (this.ParentBindingSource.CurrentRowView != null)
                {
                    // The parent row's child view for this relation; a parent with no current row,
                    // or no such view, falls back to the table's default empty view.
                    view = this.ParentBindingSource.CurrentRowView.GetChildView(this.Relation.Name);
                }
                if (view == null)
                {
                    view = this.ViewManager.GetDefaultEmptyView(this.Table.Name);
                }
                if (this.currentTableViewField != view)
                {
                    this.currentTableViewField = view;
                    // Same temporary hashed snapshot as in the constructor, alive only while
                    // ApplyFilter runs.
                    this.tempFilterField = this.CurrentTableView.Count > 10 ? new HashSet<BcfRowView>(this.CurrentTableView.BcfRowViews) : null;
                    this.List.ApplyFilter(true);
                    this.tempFilterField = null;
                    if (navigationKind == BcfViewManagerNavigation.Normal)
                    {
                        this.CurrentRowView = this.GetDefaultActiveRowViewInternal();
                    }
                    if (navigationKind == BcfViewManagerNavigation.Restore)
                    {
                        this.Restore();
                    }
                }
            }
            finally
            {
                this.currentNavigationKindField = oldValue;
            }
        }

        /// <summary>
        /// Uses the override's row only if the list holds it; otherwise it returns the first row,
        /// or null for an empty list.
        /// </summary>
        private BcfRowView GetDefaultActiveRowViewInternal()
        {
            var rv = this.GetDefaultActiveRowView();
            if (rv == null || !this.List.Items.Contains(rv))
            {
                if (this.List.Count == 0)
                {
                    return null;
                }
                else
                {
                    return this.List.GetRowViewAt(0);
                }
            }
            return rv;
        }

        /// <summary>
        /// Hook for subclasses; returning null, as here, makes the first listed row the default.
        /// </summary>
        protected virtual BcfRowView GetDefaultActiveRowView()
        {
            return null;
        }

        public BcfRow CurrentRow
        {
            get
            {
                if (this.IsDisposed)
                {
                    throw ExceptionBuilder.ObjectDisposed(typeof(BcfBindingSource).Name);
                }
                if (this.CurrentRowView == null)
                {
                    return null;
                }
                return this.CurrentRowView.GetRow();
            }
        }

        public BcfTableViewBase List
        {
            get
            {
                return this.listField;
            }
        }

        public BcfHierarchicalViewManager ViewManager
        {
            get
            {
                return this.viewManagerField;
            }
        }

        public BcfBindingSource ParentBindingSource
        {
            get
            {
                return this.parentBindingSourceField;
            }
        }

        public BcfTable Table
        {
            get
            {
                return this.tableField;
            }
        }

        public BcfRelation Relation
        {
            get
            {
                return this.relationField;
            }
        }

        public CurrencyManager CurrencyManager
        {
            get
            {
                return this.currencyManagerField;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return this.disposedField;
            }
        }

        public override string ToString()
        {
            return this.Name;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// UnWire runs only on the first dispose, but Disposed is raised on every call with
        /// disposing true, including repeated calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!this.IsDisposed)
                {
                    this.UnWire();
                }
                this.disposedField = true;
                var eh = this.Disposed;
                if (eh != null)
                {
                    eh(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the saved weak references rather than the live current row, so the state
        /// reflects the last Normal navigation.
        /// </summary>
        public BcfNavigationState GetNavigationState()
        {
            if (this.IsDisposed)
            {
                throw ExceptionBuilder.ObjectDisposed(typeof(BcfBindingSource).Name);
            }
            return new BcfNavigationState()
                   {
                       Row = this.NavigationRow.Row,
                       RowView = this.NavigationRow.RowView,
                       BindingSource = this
                   };
        }

        private void CurrencyManagerPositionChanged(object sender, EventArgs e)
        {
            // A restore sets the current row itself, as in ListFieldListChanged; the last good
            // position still follows it.
            if (this.currentNavigationKindField == BcfViewManagerNavigation.Restore)
            {
                if (this.CurrencyManager.Position != -1)
                {
                    this.lastGoodPosition = this.CurrencyManager.Position;
                }
                return;
            }
            // must set CurrentRowView whenever position changes. Data grid does not.
            // for example, if current row is moved when sorted then it will change and need to track it
            this.CurrentRowView = this.CurrencyManager.Count != 0 && this.CurrencyManager.Position != -1 && this.CurrencyManager.Position < this.CurrencyManager.Count ? (BcfRowView)this.CurrencyManager.Current : null;
            if (this.CurrentRowView != null)
            {
                this.lastGoodPosition = this.CurrencyManager.Position;
            }
        }

        /// <summary>
        /// After a successful write to the data source by a binding that updates its control,
        /// OnValidation bindings read the value back into the control at once.
        /// </summary>
        private void CurrencyManagerBindingComplete(object sender, BindingCompleteEventArgs e)
        {
            if (e.BindingCompleteContext == BindingCompleteContext.DataSourceUpdate &&
                e.BindingCompleteState == BindingCompleteState.Success &&
                e.Binding.ControlUpdateMode != ControlUpdateMode.Never)
            {
                // data grid does not write values back until value changes but we always want to
                if (e.Binding.DataSourceUpdateMode == DataSourceUpdateMode.OnValidation)
                {
                    e.Binding.ReadValue();
                }
            }
        }

        /// <summary>
        /// Validates the row, makes sure a transaction is open, and for a child first navigates the
        /// parent up the tree to the related parent row, so this list holds the destination's
        /// siblings before it is selected. Returns false when there is no parent row, the parent
        /// navigation fails, or the row is not listed.
        /// </summary>
        public virtual bool NavigateTo(BcfRow destinationRow)
        {
            if (this.IsDisposed)
            {
                throw ExceptionBuilder.ObjectDisposed(typeof(BcfBindingSource).Name);
            }
            if (destinationRow == null)
            {
                throw new ArgumentNullException("destinationRow");
            }
            if (destinationRow.GetRowState() != BcfRowState.Normal)
            {
                throw ExceptionBuilder.InvalidRowState();
            }
            if (this.Table != destinationRow.GetTable())
            {
                throw ExceptionBuilder.RowNotInTable();
            }
            if (this.NavigationRow.GetTable().DataSet.CurrentTransaction == null)
            {
                var rv = false;
                // The recursive call runs inside PerformNavigation and passes its result out
                // through rv.
                this.ViewManager.PerformNavigation(() => { rv = this.NavigateTo(destinationRow); });
                return rv;
            }
            if (this.ParentBindingSource == null)
            {
                return this.SetCurrentRow(destinationRow);
            }
            var parentRow = destinationRow.GetRelatedRowCell(this.Relation.Name).ParentRow;
            if (parentRow == null)
            {
                return false;
            }
            if (!this.ParentBindingSource.NavigateTo(parentRow))
            {
                return false;
            }
            return this.SetCurrentRow(destinationRow);
        }

        /// <summary>
        /// Succeeds only if the list holds a row view for the row and the setter actually made it
        /// current.
        /// </summary>
        private bool SetCurrentRow(BcfRow destinationRow)
        {
            var item = this.List.GetContainedRowView(destinationRow);
            if (item == null)
            {
                return false;
            }
            this.CurrentRowView = item;
            return (this.CurrentRowView == item);
        }

        /// <summary>
        /// Explicit IComponent site, stored in an auto-property and used by nothing else here.
        /// </summary>
        ISite IComponent.Site
        {
            get;
            set;
        }

        public ReadOnlyCollection<BcfBindingSource> ChildBindingSources
        {
            get
            {
                return this.childBindingSourcesField;
            }
        }

        public event EventHandler Disposed;
    }
}
