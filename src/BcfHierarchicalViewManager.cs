/*
 * Keeps a set of hierarchical binding sources and records each navigation among them as a
 * transaction in a helper navigation dataset, so the user can step back and forward through past
 * positions. Root and branch sources are registered through transactions on that dataset, and each
 * source owns one navigation row keyed by its name. PerformNavigation wraps a change of position
 * together with a snapshot of view state gathered from ViewStateCollect handlers. NavigateBackward
 * and NavigateForward first replay recorded transactions on a copy of the dataset. This skips
 * steps whose rows or row views are gone or changed, or that would leave the view where it is. A
 * restore then pushes the recorded positions back into the sources and raises ViewStateRestore and
 * Navigated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.UndoRedo;
using MelbeBex.ViewModel.Forms.Navigation;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// Combines the view manager with navigation history and exposes a currency manager for the
    /// manager itself and for each named binding source.
    /// </summary>
    public abstract class BcfHierarchicalViewManager : BcfViewManager, ICurrencyManagerProvider
    {
        protected BcfHierarchicalViewManager(BcfDataSet dataSet)
            : this(dataSet, null)
        {
        }

        /// <summary>
        /// Passes the base class a factory for the internal view manager. The helper navigation
        /// dataset is built here, before any source can be added, because every source gets a row
        /// in it.
        /// </summary>
        protected BcfHierarchicalViewManager(BcfDataSet dataSet, BcfTableViewFactory tableViewFactory)
            : base(dataSet, tableViewFactory, m => new InternalNavigableViewManager(m))
        {
            navigationRepositoryField = new BcfNavigationHelperDataSet();
            // The view table holds exactly one row; First() is used for it everywhere. Its view
            // state starts as an empty array so comparisons with SequenceEqual never see null;
            // the history is cleared, so no step back returns to the null before it.
            NavigationRepository.BcfViewTable.AddNewRow(null).ViewState = new object[] { };
            ClearNavigationHistory();
            // The public collection wraps this internal one; adds and removes go through the
            // internal field, and readers go through BindingSources.
            bindingSourcesInternalField = new BcfModelObjectCollection<BcfBindingSource>();
            bindingSourcesField = new BcfBindingSourceCollection(bindingSourcesInternalField);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A snapshot, since disposing a source removes its branches from the collection.
                foreach (BcfBindingSource source in BindingSources.ToList())
                {
                    source.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers a source over a default view table. The navigation row is added in a
        /// transaction, and the factory runs before the commit, so a throwing or null-returning
        /// factory rolls the row back. After the commit the undo history is cleared, so creating a
        /// source is never a step the user can navigate back over.
        /// </summary>
        protected TBindingSource AddRootBindingSource<TBindingSource>(string name, string tableName, Func<BcfBindingSourceBuilder, TBindingSource> createBindingSource)
            where TBindingSource : BcfBindingSource
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }
            if (createBindingSource == null)
            {
                throw new ArgumentNullException("createBindingSource");
            }
            // The table must already have a default view; otherwise no source is created and no
            // navigation row is written.
            if (!DefaultViews.ContainsKey(tableName))
            {
                throw ExceptionBuilder.TableNameNotInDefaultViews();
            }

            BcfTransaction transaction = NavigationRepository.BeginTransaction();
            var allSources = NavigationRepository.BcfViewTable.First();
            TBindingSource source;
            try
            {
                BcfNavigationRow navigationRow = NavigationRepository.BcfNavigationTable
                    .AddNewRow(new Dictionary<string, object> { { "Key", name } });
                navigationRow.AllSourcesRow = allSources;
                // A root source has no parent, so the builder gets null as its parent argument.
                source = createBindingSource(new BcfBindingSourceBuilder(this, tableName, navigationRow, null));
                if (source == null)
                {
                    throw ExceptionBuilder.CreateBindingSourceReturnedNull();
                }
                transaction.Commit();
                NavigationRepository.ClearUndoRepository();
            }
            catch (Exception ex)
            {
                if (transaction != null)
                {
                    transaction.Rollback(ex);
                }
                throw;
            }
            // The source is recorded in the collection and exposed as a property only after the
            // transaction committed, so a failed creation leaves neither behind.
            bindingSourcesInternalField.Add(source);
            _InternalViewManager.AddBindingSourceProperty(source);
            return source;
        }

        /// <summary>
        /// Registers a child source that follows a relation from an already registered parent. Its
        /// navigation row points to the parent's row through SourcesRow, and all rows share the
        /// single view-table row through AllSourcesRow.
        /// </summary>
        protected TBindingSource AddBranchBindingSource<TBindingSource>(string name, BcfBindingSource parent, string relationName, Func<BcfBindingSourceBuilder, TBindingSource> createBindingSource)
            where TBindingSource : BcfBindingSource
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            if (relationName == null)
            {
                throw new ArgumentNullException("relationName");
            }
            if (createBindingSource == null)
            {
                throw new ArgumentNullException("createBindingSource");
            }

            // The parent must be one of this manager's own sources, and the relation must be among
            // the parent relations of the table behind the parent's list.
            if (!bindingSourcesInternalField.Contains(parent))
            {
                throw ExceptionBuilder.ParentBindingSourceNotFound();
            }
            if (!parent.List.Table.ParentRelations.Contains(relationName))
            {
                throw ExceptionBuilder.RelationNameNotInParentRelations();
            }
            // Navigation rows are keyed by name, so a second source with an existing name is
            // rejected before any transaction starts.
            if (((BcfTable)NavigationRepository.BcfNavigationTable).Behavior.PrimaryKey.Find(name).Any())
            {
                throw ExceptionBuilder.UniqueNameRequired("name");
            }

            BcfRelation relation = DataSet.Relations[relationName];
            BcfTransaction transaction = NavigationRepository.BeginTransaction();

            var allSources = NavigationRepository.BcfViewTable.First();
            TBindingSource source;
            try
            {
                BcfNavigationRow navigationRow = NavigationRepository.BcfNavigationTable.AddNewRow(new Dictionary<string, object> { { "Key", name } });
                navigationRow.SourcesRow = parent.NavigationRow;
                navigationRow.AllSourcesRow = allSources;
                // As in the root case, the factory runs before the commit, so a failing factory
                // rolls the navigation row back.
                source = createBindingSource(new BcfBindingSourceBuilder(this, relation.Name, navigationRow, parent));
                if (source == null)
                {
                    throw ExceptionBuilder.CreateBindingSourceReturnedNull();
                }
                transaction.Commit();
                NavigationRepository.ClearUndoRepository();
            }
            catch (Exception ex)
            {
                transaction.Rollback(ex);
                throw;
            }

            bindingSourcesInternalField.Add(source);
            _InternalViewManager.AddBindingSourceProperty(source);
            return source;
        }

        /// <summary>
        /// Disposes the source, deletes its navigation row and drops the whole history, since
        /// earlier steps may hold changes to the deleted row. The source is then removed from the
        /// collection and from the view manager's properties.
        /// </summary>
        internal protected void RemoveBindingSource(BcfBindingSource bindingSource)
        {
            if (bindingSource == null)
            {
                throw new ArgumentNullException("bindingSource");
            }

            bindingSource.Dispose();
            bindingSource.NavigationRow.Delete();
            ClearNavigationHistory();
            bindingSourcesInternalField.Remove(bindingSource);
            _InternalViewManager.RemoveBindingSourceProperty(bindingSource);
        }

        /// <summary>
        /// Clears the undo repository, which holds both the back and forward steps.
        /// </summary>
        public void ClearNavigationHistory()
        {
            NavigationRepository.ClearUndoRepository();
        }

        /// <summary>
        /// Switches change tracking on the navigation repository on or off; reading it reports the
        /// repository's current tracking state.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool NavigationTrackingEnabled
        {
            get
            {
                return NavigationRepository.ChangeTracking;
            }
            set
            {
                if (value)
                {
                    NavigationRepository.EnableChangeTracking();
                }
                else
                {
                    NavigationRepository.DisableChangeTracking();
                }
            }
        }

        /// <summary>
        /// Runs a position change as one history step. During a restore the action is skipped
        /// entirely, so moves caused by restoring add nothing to history. When a navigation
        /// transaction is already open, the action runs inside it and becomes part of the outer
        /// step. Otherwise a transaction is opened, the action runs, the view state is collected
        /// and stored, and Navigated is raised with Normal only after a successful commit.
        /// </summary>
        public void PerformNavigation(Action navigateAction)
        {
            if (navigateAction == null)
            {
                throw new ArgumentNullException("navigateAction");
            }
            if (RestoringNavigationState)
            {
                return;
            }
            if (Navigating)
            {
                navigateAction();
                return;
            }

            var currentNavigationState = NavigationRepository.BcfViewTable.First();

            BcfTransaction transaction = NavigationRepository.BeginTransaction();
            try
            {
                navigateAction();
                List<object> viewState = CreateViewState();
                // An equal state is not written back, so the view-table row gets no new value for
                // it.
                if (!currentNavigationState.ViewState.SequenceEqual(viewState))
                {
                    currentNavigationState.ViewState = viewState.ToArray();
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A throwing action rolls back all navigation changes made so far, and the
                // exception is rethrown without raising Navigated.
                transaction.Rollback(ex);
                throw;
            }
            OnNavigated(new BcfViewManagerNavigatedEventArgs(BcfViewManagerNavigation.Normal));
        }

        /// <summary>
        /// Collects view state by letting ViewStateCollect handlers append items to a fresh list.
        /// With no handlers the list is empty, which equals the empty array the view-table row
        /// starts with.
        /// </summary>
        private List<object> CreateViewState()
        {
            var result = new List<object>();
            OnViewStateCollect(new BcfViewStateEventArgs(result));
            return result;
        }

        public event EventHandler<BcfViewManagerNavigatedEventArgs> Navigated;

        protected virtual void OnNavigated(BcfViewManagerNavigatedEventArgs e)
        {
            var handler = Navigated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region Navigate Forward

        /// <summary>
        /// Walks the redo steps starting from the Last node, applying each one forward to a copy of
        /// the repository. It returns true as soon as the accumulated preview has only valid row
        /// references and differs from the current position. Steps that fail either test are passed
        /// over, so one step forward may replay several recorded steps.
        /// </summary>
        public bool CanNavigateForward()
        {
            if (!NavigationRepository.CanRedo())
            {
                return false;
            }
            var undoable = (NavigationUndoRepository)NavigationRepository.Behavior.UndoRepository;
            LinkedListNode<BcfTransaction> node = undoable.RedoItems.Last;
            // All checks run on a copy, so the live repository and its history are not touched
            // while deciding.
            BcfNavigationHelperDataSet preview = NavigationRepository.Copy();
            var currentViewState = CreateViewState();
            while (node != null)
            {
                var transaction = (BcfNavigationHelperDataSet.NavigationTransaction)node.Value;
                UpdateNavigationPreview(preview, transaction.CompensationRepository.Items, true);
                if (CanRestoreNavigationState(preview) && !NavigationStatePreviewEqualsCurrent(preview, currentViewState))
                {
                    return true;
                }
                node = node.Previous;
            }
            return false;
        }

        /// <summary>
        /// Redoes steps one by one until the accumulated preview is restorable. For example, if the
        /// first redo node refers to a deleted row and the next is valid, the loop redoes twice and
        /// stops. If the result still matches the current view state and no source needs a restore,
        /// it recurses to move further. The sources and view state are then restored.
        /// </summary>
        public virtual void NavigateForward()
        {
            if (!CanNavigateForward())
            {
                return;
            }

            var undoable = (NavigationUndoRepository)NavigationRepository.Behavior.UndoRepository;
            LinkedListNode<BcfTransaction> node = undoable.RedoItems.Last;
            BcfNavigationHelperDataSet preview = NavigationRepository.Copy();
            var currentViewState = CreateViewState();
            while (node != null)
            {
                var transaction = (BcfNavigationHelperDataSet.NavigationTransaction)node.Value;
                UpdateNavigationPreview(preview, transaction.CompensationRepository.Items, true);
                if (CanRestoreNavigationState(preview))
                {
                    NavigationRepository.Redo();
                    break;
                }
                node = node.Previous;
                NavigationRepository.Redo();
            }
            // This catches a step that is restorable but lands on the same view state with nothing
            // to restore; the recursion then returns early once CanNavigateForward finds no later
            // step.
            if (!BindingSources.RequiresRestore() && currentViewState.SequenceEqual(NavigationRepository.BcfViewTable.First().ViewState))
            {
                NavigateForward();
            }
            RestoreBindingSourceState();
        }

        /// <summary>
        /// The restoring flag is set for the whole restore, so PerformNavigation ignores any
        /// navigation raised by sources or handlers. The finally block clears it even when a
        /// restore throws. Navigated is raised with Restore, unlike the Normal value used after an
        /// ordinary navigation.
        /// </summary>
        private void RestoreBindingSourceState()
        {
            restoringNavigationStateField = true;
            try
            {
                BindingSources.Restore();
                OnViewStateRestore(new BcfViewStateEventArgs(NavigationRepository.BcfViewTable.First().ViewState.ToList()));
                OnNavigated(new BcfViewManagerNavigatedEventArgs(BcfViewManagerNavigation.Restore));
            }
            finally
            {
                restoringNavigationStateField = false;
            }
        }

        #endregion Navigate Forward

        #region Navigate Backward

        /// <summary>
        /// Mirrors CanNavigateForward over the undo steps, starting from the Last node. Each step
        /// is applied to the preview with its old values, so the preview shows the state before
        /// that step.
        /// </summary>
        public bool CanNavigateBackward()
        {
            if (!NavigationRepository.CanUndo())
            {
                return false;
            }
            var undoable = (NavigationUndoRepository)NavigationRepository.Behavior.UndoRepository;
            LinkedListNode<BcfTransaction> node = undoable.UndoItems.Last;
            BcfNavigationHelperDataSet preview = NavigationRepository.Copy();
            var currentViewState = CreateViewState();
            while (node != null)
            {
                var transaction = (BcfNavigationHelperDataSet.NavigationTransaction)node.Value;
                UpdateNavigationPreview(preview, transaction.CompensationRepository.Items, false);
                if (CanRestoreNavigationState(preview) && !NavigationStatePreviewEqualsCurrent(preview, currentViewState))
                {
                    return true;
                }
                node = node.Previous;
            }
            return false;
        }

        /// <summary>
        /// Mirrors NavigateForward with Undo in place of Redo. It undoes past steps whose targets
        /// are no longer valid, and recurses when the reached state equals the current one and no
        /// source needs a restore.
        /// </summary>
        public virtual void NavigateBackward()
        {
            if (!CanNavigateBackward())
            {
                return;
            }

            var undoable = (NavigationUndoRepository)NavigationRepository.Behavior.UndoRepository;
            LinkedListNode<BcfTransaction> node = undoable.UndoItems.Last;
            BcfNavigationHelperDataSet preview = NavigationRepository.Copy();
            var currentViewState = CreateViewState();
            while (node != null)
            {
                var transaction = (BcfNavigationHelperDataSet.NavigationTransaction)node.Value;
                UpdateNavigationPreview(preview, transaction.CompensationRepository.Items, false);
                if (CanRestoreNavigationState(preview))
                {
                    NavigationRepository.Undo();
                    break;
                }
                node = node.Previous;
                NavigationRepository.Undo();
            }
            if (!BindingSources.RequiresRestore() && currentViewState.SequenceEqual(NavigationRepository.BcfViewTable.First().ViewState))
            {
                NavigateBackward();
            }
            RestoreBindingSourceState();
        }

        #endregion Navigate Backward

        /// <summary>
        /// Raised to collect view state: handlers add objects to the list in the event args, and
        /// the list is later compared item by item with SequenceEqual.
        /// </summary>
        public event EventHandler<BcfViewStateEventArgs> ViewStateCollect;

        protected virtual void OnViewStateCollect(BcfViewStateEventArgs e)
        {
            var handler = ViewStateCollect;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised after sources are restored, carrying the view state recorded for the step being
        /// returned to.
        /// </summary>
        public event EventHandler<BcfViewStateEventArgs> ViewStateRestore;

        protected virtual void OnViewStateRestore(BcfViewStateEventArgs e)
        {
            var handler = ViewStateRestore;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Captures the current positions of all sources together with the collected view state,
        /// for later use with RestoreNavigationStateRecord.
        /// </summary>
        public virtual BcfNavigationStateRecord CreateNavigationStateRecord()
        {
            var stateSnapshot = BindingSources.GetNavigationState();
            List<object> viewState = CreateViewState();
            return new BcfNavigationStateRecord(viewState, stateSnapshot);
        }

        /// <summary>
        /// Restores a captured record as one new navigation step, so it can itself be navigated
        /// back from. The restoring flag is set inside the action, so nested PerformNavigation
        /// calls from sources are ignored. The flag is cleared before PerformNavigation collects
        /// the resulting view state.
        /// </summary>
        public virtual void RestoreNavigationStateRecord(BcfNavigationStateRecord record)
        {
            PerformNavigation(() =>
            {
                restoringNavigationStateField = true;
                try
                {
                    // Every source's row and row view are set in a first pass, before any Restore
                    // runs in the second pass. Both passes use the same order, by ascending length
                    // of the source name.
                    foreach (BcfNavigationState navigationState in record.NavigationStates.OrderBy(t => t.BindingSource.Name.Length))
                    {
                        navigationState.BindingSource.NavigationRow.RowView = navigationState.RowView;
                        navigationState.BindingSource.NavigationRow.Row = navigationState.Row;
                    }
                    foreach (BcfNavigationState navigationState in record.NavigationStates.OrderBy(t => t.BindingSource.Name.Length))
                    {
                        navigationState.BindingSource.Restore();
                    }
                    OnViewStateRestore(new BcfViewStateEventArgs(record.ViewState));
                }
                finally
                {
                    restoringNavigationStateField = false;
                }
            });
        }

        /// <summary>
        /// Lets every source over the destination row's table try to move to it, all inside one
        /// navigation step. It returns true when at least one source moved, and false for a null
        /// row without navigating.
        /// </summary>
        public virtual bool NavigateTo(BcfRow destinationRow)
        {
            if (destinationRow != null)
            {
                bool adjusted = false;
                PerformNavigation(
                    () =>
                    {
                        foreach (BcfBindingSource source in
                            BindingSources.Where(t => t.Table.Name == destinationRow.GetTable().Name))
                        {
                            if (source.NavigateTo(destinationRow))
                            {
                                adjusted = true;
                            }
                        }
                    });
                return adjusted;
            }
            return false;
        }

        /// <summary>
        /// True only while a navigation transaction is open and no restore is running;
        /// PerformNavigation uses it to join a running navigation instead of opening a second one.
        /// </summary>
        public bool Navigating
        {
            get { return NavigationRepository.CurrentTransaction != null && !restoringNavigationStateField; }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BcfBindingSourceCollection BindingSources
        {
            get { return bindingSourcesField; }
        }

        /// <summary>
        /// A null or empty data member gives the manager's own currency manager; any other name
        /// must match a registered source, or an exception is thrown.
        /// </summary>
        public virtual CurrencyManager GetRelatedCurrencyManager(string dataMember)
        {
            if (String.IsNullOrEmpty(dataMember))
            {
                return CurrencyManager;
            }
            BcfBindingSource source;
            if (BindingSources.TryGetValue(dataMember, out source))
            {
                return source.CurrencyManager;
            }
            throw ExceptionBuilder.UnknownDataMember(dataMember);
        }

        public CurrencyManager CurrencyManager
        {
            get
            {
                // Created on first use from a new BindingContext over the internal view manager
                // and cached, so later calls return the same instance.
                return currencyManagerField ?? (currencyManagerField = (CurrencyManager)new BindingContext()[_InternalViewManager]);
            }
        }

        public bool RestoringNavigationState
        {
            get { return restoringNavigationStateField; }
        }

        protected BcfNavigationHelperDataSet NavigationRepository
        {
            get { return navigationRepositoryField; }
        }

        /// <summary>
        /// A preview is restorable only if each navigation row's reference is still valid. The Row
        /// reference is checked when present, the RowView reference only when Row is null, and a
        /// row holding neither counts as valid.
        /// </summary>
        protected virtual bool CanRestoreNavigationState(BcfNavigationHelperDataSet preview)
        {
            if (preview == null)
            {
                throw new ArgumentNullException("preview");
            }

            foreach (BcfNavigationRow navigationRow in preview.BcfNavigationTable)
            {
                var row = navigationRow.Row;
                var view = navigationRow.RowView;
                if (row != null)
                {
                    if (!IsHistoricRowReferenceValid(row))
                    {
                        return false;
                    }
                }
                else if (view != null)
                {
                    if (!IsHistoricRowViewReferenceValid(view))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares each live navigation row with the preview row of the same key, using the
        /// preview's Row when set and otherwise its RowView. If both are null, that row is not
        /// compared. When all match, the result is decided by comparing the view states.
        /// </summary>
        protected virtual bool NavigationStatePreviewEqualsCurrent(BcfNavigationHelperDataSet preview, List<object> currentViewState)
        {
            if (preview == null)
            {
                throw new ArgumentNullException("preview");
            }
            if (currentViewState == null)
            {
                throw new ArgumentNullException("currentViewState");
            }

            foreach (BcfNavigationRow navigationRow in NavigationRepository.BcfNavigationTable)
            {
                // Assumes the preview holds a row for every live key, which holds because the
                // preview is a copy of this repository.
                var found = (BcfNavigationRow)((BcfTable)preview.BcfNavigationTable).Behavior.PrimaryKey.Find(navigationRow.Key)[0];
                if (found.Row != null)
                {
                    if (!TargetsEqual(found.Row, navigationRow.Row))
                    {
                        return false;
                    }
                }
                else if (found.RowView != null)
                {
                    if (!TargetsEqual(found.RowView, navigationRow.RowView))
                    {
                        return false;
                    }
                }
            }

            return currentViewState.SequenceEqual(preview.BcfViewTable.First().ViewState);
        }

        /// <summary>
        /// The same reference, or two nulls, is equal. A dead target on either side is unequal,
        /// even when both have died. Otherwise the targets must be the same object, so two separate
        /// weak references to one row compare equal.
        /// </summary>
        private static bool TargetsEqual<T>(WeakReference<T> a, WeakReference<T> b)
            where T : class
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            T refTarget;
            T target;
            if (!a.TryGetTarget(out refTarget))
            {
                return false;
            }
            if (!b.TryGetTarget(out target))
            {
                return false;
            }
            return refTarget == target;
        }

        /// <summary>
        /// Replays one transaction's set-value items onto the preview. Forward uses new values in
        /// recorded order. Backward uses old values in reverse order, so for a cell set twice the
        /// earliest old value is applied last. Items that are not set-value items are ignored.
        /// </summary>
        protected void UpdateNavigationPreview(BcfNavigationHelperDataSet preview, IEnumerable<IBcfUndoRedoItem> navigationChangeItems, bool forward)
        {
            if (preview == null)
            {
                throw new ArgumentNullException("preview");
            }
            if (navigationChangeItems == null)
            {
                throw new ArgumentNullException("navigationChangeItems");
            }

            foreach (var setValue in (forward ? navigationChangeItems : navigationChangeItems.Reverse())
                .OfType<BcfUndoRedoItemSetValue>())
            {
                object value = forward ? (object)setValue.NewValue : (object)setValue.OldValue;
                // Cells of navigation rows are matched to preview rows by key and column; any
                // other set-value cell is treated as the view-state value of the single view-table
                // row.
                if (setValue.Cell.Column.Table is BcfNavigationTable)
                {
                    string key = ((BcfNavigationRow)setValue.Cell.Row).Key;
                    var navigationTable = (BcfTable)NavigationRepository.BcfNavigationTable;
                    var previewTable = (BcfTable)preview.BcfNavigationTable;
                    // Columns are matched against the live table's columns by reference, since the
                    // item's cell belongs to the live repository and not to the copy.
                    if (ReferenceEquals(setValue.Cell.Column, navigationTable.Columns["Row"]))
                    {
                        var weakTargetRow = (WeakReference<BcfRow>)value;
                        previewTable.Behavior.PrimaryKey.Find(key)[0]["Row"].Value = weakTargetRow;
                    }
                    else if (ReferenceEquals(setValue.Cell.Column, navigationTable.Columns["RowView"]))
                    {
                        var weakTargetRowView = (WeakReference<BcfRowView>)value;
                        previewTable.Behavior.PrimaryKey.Find(key)[0]["RowView"].Value = weakTargetRowView;
                    }
                }
                else
                {
                    preview.BcfViewTable.First().ViewState = (object[])value;
                }
            }
        }

        /// <summary>
        /// A row that has been collected, or is no longer in the Unchanged state (for example,
        /// edited or deleted since it was recorded), is not a valid target to return to.
        /// </summary>
        private static bool IsHistoricRowReferenceValid(WeakReference<BcfRow> value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            BcfRow target;
            if (!value.TryGetTarget(out target))
            {
                return false;
            }
            if (target.GetRowState() != BcfRowState.Unchanged)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A row view is valid only while it can still be reached and reports itself alive.
        /// </summary>
        private static bool IsHistoricRowViewReferenceValid(WeakReference<BcfRowView> value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            BcfRowView target;
            if (!value.TryGetTarget(out target))
            {
                return false;
            }
            if (!target.IsAlive())
            {
                return false;
            }

            return true;
        }

        #region Fields

        /// <summary>
        /// Holds the navigation rows, the single view-state row and the undo and redo history that
        /// drives backward and forward navigation.
        /// </summary>
        private readonly BcfNavigationHelperDataSet navigationRepositoryField;
        private readonly BcfModelObjectCollection<BcfBindingSource> bindingSourcesInternalField;
        private readonly BcfBindingSourceCollection bindingSourcesField;
        /// <summary>
        /// True only while a restore runs; PerformNavigation checks it to skip recording, and
        /// Navigating checks it to report false.
        /// </summary>
        private bool restoringNavigationStateField;
        private CurrencyManager currencyManagerField;

        #endregion Fields
    }

    #region Helper class

    /// <summary>
    /// One source's recorded position. Row and row view are held through weak references, so a
    /// saved state does not keep those objects from being collected.
    /// </summary>
    public class BcfNavigationState
    {
        public WeakReference<BcfRowView> RowView { get; set; }

        public WeakReference<BcfRow> Row { get; set; }

        public BcfBindingSource BindingSource { get; set; }
    }

    /// <summary>
    /// Pairs collected view state with the positions of the sources, as produced by
    /// CreateNavigationStateRecord and consumed by RestoreNavigationStateRecord.
    /// </summary>
    public class BcfNavigationStateRecord
    {
        public BcfNavigationStateRecord(List<object> viewState, BcfNavigationState[] navigationStates)
        {
            viewStateField = viewState;
            navigationStatesField = navigationStates;
        }

        public List<object> ViewState
        {
            get { return viewStateField; }
        }

        public BcfNavigationState[] NavigationStates
        {
            get { return navigationStatesField; }
        }

        private readonly List<object> viewStateField;
        private readonly BcfNavigationState[] navigationStatesField;
    }

    #endregion
}
