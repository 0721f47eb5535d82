using System;
using System.Collections.Generic;
using System.Linq;
using MelbeBex.BusinessModel.Behaviors;
using MelbeBex.BusinessModel.Design;
using MelbeBex.BusinessModel.UndoRedo;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// An in-memory data set built from a <see cref="BcfDataSetSetup"/>. Every change runs in a
    /// transaction (an implicit one when none is open); its notifications are queued and released
    /// between <see cref="EventsReleaseStart"/> and <see cref="EventsReleaseEnd"/> once it is
    /// committed, undone or redone.
    /// </summary>
    public class BcfDataSet
    {
        private readonly BcfModelObjectCollection<BcfTable> tablesField = new BcfModelObjectCollection<BcfTable>();
        private readonly BcfModelObjectCollection<BcfRelation> relationsField = new BcfModelObjectCollection<BcfRelation>();
        private readonly BcfDataSetBehavior behaviorField;
        private readonly BcfValidatorResultCollection validationResultsField;
        private readonly List<Action> pendingNotificationsField = new List<Action>();
        private readonly Dictionary<BcfRow, BcfRowState> touchedRowsField = new Dictionary<BcfRow, BcfRowState>();
        private readonly List<BcfRow> touchedRowOrderField = new List<BcfRow>();
        private BcfTransaction currentTransactionField;
        private bool changeTrackingField = true;
        private bool releasingEventsField;
        private int lockCountField;

        public event EventHandler EventsReleaseStart;

        public event EventHandler EventsReleaseEnd;

        public BcfDataSet(BcfDataSetSetup dataSetSetup)
        {
            this.behaviorField = new BcfDataSetBehavior(dataSetSetup.BehaviorItems);
            this.validationResultsField = new BcfValidatorResultCollection(this);
            foreach (BcfTableSetup tableSetup in dataSetSetup.Tables)
            {
                this.tablesField.Add(this.behaviorField.TableFactory.CreateTable(tableSetup.Name, new BcfTableBuilder(this, tableSetup)));
            }
            foreach (BcfRelationSetup relationSetup in dataSetSetup.Relations)
            {
                var relation = new BcfRelation(relationSetup.Name, this.tablesField[relationSetup.ParentTableSetup.Name], this.tablesField[relationSetup.ChildTableSetup.Name], relationSetup.DeleteRule);
                this.relationsField.Add(relation);
                relation.ParentTable.ParentRelations.Add(relation);
                relation.ChildTable.ChildRelations.Add(relation);
            }
        }

        public BcfModelObjectCollection<BcfTable> Tables
        {
            get { return this.tablesField; }
        }

        public BcfModelObjectCollection<BcfRelation> Relations
        {
            get { return this.relationsField; }
        }

        public BcfDataSetBehavior Behavior
        {
            get { return this.behaviorField; }
        }

        /// <summary>
        /// What the table validators found wrong at the last commit, undo or redo.
        /// </summary>
        public BcfValidatorResultCollection ValidationResults
        {
            get { return this.validationResultsField; }
        }

        /// <summary>
        /// The open transaction, or null.
        /// </summary>
        public BcfTransaction CurrentTransaction
        {
            get { return this.currentTransactionField; }
        }

        /// <summary>
        /// While on, committed transactions go onto the undo stack and clear the redo stack.
        /// </summary>
        public bool ChangeTracking
        {
            get { return this.changeTrackingField; }
        }

        public void EnableChangeTracking()
        {
            this.changeTrackingField = true;
        }

        public void DisableChangeTracking()
        {
            this.changeTrackingField = false;
        }

        /// <summary>
        /// True while an undo, redo or rollback is applied and while the events are released.
        /// </summary>
        public bool Locked
        {
            get { return this.lockCountField != 0; }
        }

        /// <summary>
        /// True while the queued notifications are raised.
        /// </summary>
        public bool ReleasingEvents
        {
            get { return this.releasingEventsField; }
        }

        public BcfTransaction BeginTransaction()
        {
            if (this.currentTransactionField != null)
            {
                throw BcfExceptionBuilder.TransactionOpen();
            }
            this.currentTransactionField = this.behaviorField.TransactionFactory.CreateTransactionInternal(new BcfTransactionBuilder(this));
            return this.currentTransactionField;
        }

        public bool CanUndo()
        {
            return this.UndoRepository != null && this.UndoRepository.CanUndo();
        }

        public bool CanRedo()
        {
            return this.UndoRepository != null && this.UndoRepository.CanRedo();
        }

        /// <summary>
        /// Takes back the newest transaction of the undo stack, newest change first, and moves it
        /// onto the redo stack.
        /// </summary>
        public void Undo()
        {
            BcfTransaction transaction = this.UndoRepository.PopUndo();
            this.Apply(transaction.Items.Items.Reverse(), item => item.Undo());
            this.UndoRepository.PushRedo(transaction);
            this.Release();
        }

        /// <summary>
        /// Makes the changes of the newest transaction of the redo stack again, in the order they
        /// were recorded, and moves it onto the undo stack.
        /// </summary>
        public void Redo()
        {
            BcfTransaction transaction = this.UndoRepository.PopRedo();
            this.Apply(transaction.Items.Items, item => item.Redo());
            this.UndoRepository.PushUndo(transaction);
            this.Release();
        }

        private IBcfDataSetUndoRepository UndoRepository
        {
            get { return this.behaviorField.UndoRepository; }
        }

        private void Apply(IEnumerable<IBcfUndoRedoItem> items, Action<IBcfUndoRedoItem> apply)
        {
            this.lockCountField++;
            try
            {
                foreach (IBcfUndoRedoItem item in items)
                {
                    apply(item);
                }
            }
            finally
            {
                this.lockCountField--;
            }
            this.EndChange();
        }

        internal void Commit(BcfTransaction transaction)
        {
            if (transaction != this.currentTransactionField)
            {
                throw BcfExceptionBuilder.TransactionNotCurrent();
            }
            this.EndChange();
            if (this.changeTrackingField && this.UndoRepository != null && transaction.Items.Items.Count != 0)
            {
                this.UndoRepository.PushUndo(transaction);
                this.UndoRepository.ClearRedo();
            }
            this.currentTransactionField = null;
            this.Release();
        }

        internal void Rollback(BcfTransaction transaction)
        {
            if (transaction != this.currentTransactionField)
            {
                throw BcfExceptionBuilder.TransactionNotCurrent();
            }
            this.lockCountField++;
            try
            {
                foreach (IBcfUndoRedoItem item in transaction.Items.Items.Reverse())
                {
                    item.Undo();
                }
                foreach (KeyValuePair<BcfRow, BcfRowState> touched in this.touchedRowsField)
                {
                    touched.Key.SetRowState(touched.Value);
                }
            }
            finally
            {
                this.lockCountField--;
                this.touchedRowsField.Clear();
                this.touchedRowOrderField.Clear();
                this.pendingNotificationsField.Clear();
                this.currentTransactionField = null;
            }
        }

        /// <summary>
        /// Runs a change in the open transaction, or in an implicit one opened and committed
        /// around it (and rolled back when the change throws).
        /// </summary>
        internal void Change(Action change)
        {
            if (this.currentTransactionField != null)
            {
                change();
                return;
            }
            BcfTransaction transaction = this.BeginTransaction();
            try
            {
                change();
            }
            catch (Exception ex)
            {
                transaction.Rollback(ex);
                throw;
            }
            transaction.Commit();
        }

        /// <summary>
        /// Adds a change to the open transaction; changes applied by an undo or redo are not
        /// recorded.
        /// </summary>
        internal void Record(IBcfUndoRedoItem item)
        {
            if (this.currentTransactionField != null)
            {
                this.currentTransactionField.Items.Add(item);
            }
        }

        /// <summary>
        /// Notes a row changed by the running change, with the state it had before.
        /// </summary>
        internal void Touch(BcfRow row)
        {
            if (!this.touchedRowsField.ContainsKey(row))
            {
                this.touchedRowsField.Add(row, row.GetRowState());
                this.touchedRowOrderField.Add(row);
            }
        }

        internal void Notify(Action notification)
        {
            this.pendingNotificationsField.Add(notification);
        }

        /// <summary>
        /// The rows the change touched become Unchanged (deleted and detached rows keep their
        /// state) and the validators of their tables check them.
        /// </summary>
        private void EndChange()
        {
            var touchedRows = this.touchedRowOrderField.ToArray();
            this.touchedRowsField.Clear();
            this.touchedRowOrderField.Clear();
            foreach (BcfRow row in touchedRows.Where(row => row.IsAttached))
            {
                row.SetRowState(BcfRowState.Unchanged);
            }
            this.validationResultsField.Validate(touchedRows);
        }

        private void Release()
        {
            var notifications = this.pendingNotificationsField.ToArray();
            this.pendingNotificationsField.Clear();
            bool releasingEvents = this.releasingEventsField;
            this.lockCountField++;
            try
            {
                OnEvent(this.EventsReleaseStart);
                this.releasingEventsField = true;
                foreach (Action notification in notifications)
                {
                    notification();
                }
                this.releasingEventsField = releasingEvents;
                OnEvent(this.EventsReleaseEnd);
            }
            finally
            {
                this.releasingEventsField = releasingEvents;
                this.lockCountField--;
            }
        }

        private void OnEvent(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
