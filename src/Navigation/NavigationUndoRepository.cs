/*
 * Holds the undo and redo history of the navigation data set as two linked lists used as stacks,
 * with the last node as the top. PushUndo keeps at most 100 undo entries, and the redo list has no
 * limit. The Pop methods read Last.Value, which is null on an empty list, so callers check CanUndo
 * or CanRedo before popping.
 */
using System.Collections.Generic;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    internal class NavigationUndoRepository
        : BcfDataSetBehaviorItemBase,
        IBcfDataSetUndoRepository
    {
        private readonly LinkedList<BcfTransaction> undoItemsField
            = new LinkedList<BcfTransaction>();
        private readonly LinkedList<BcfTransaction> redoItemsField
            = new LinkedList<BcfTransaction>();

        public int UndoItemCount
        {
            get { return this.UndoItems.Count; }
        }

        public int RedoItemCount
        {
            get { return this.RedoItems.Count; }
        }

        public LinkedList<BcfTransaction> UndoItems
        {
            get { return this.undoItemsField; }
        }

        public LinkedList<BcfTransaction> RedoItems
        {
            get { return this.redoItemsField; }
        }

        #region IBcfDataSetUndoRepository members

        public void PushUndo(BcfTransaction transaction)
        {
            this.UndoItems.AddLast(transaction);
            // Trims the oldest entry after pushing, for example the 101st push removes the first
            // node and leaves the count at 100.
            if (this.UndoItems.Count > 100)
                this.UndoItems.RemoveFirst();
        }

        public void PushRedo(BcfTransaction transaction)
        {
            this.RedoItems.AddLast(transaction);
        }

        public BcfTransaction PopUndo()
        {
            // Throws NullReferenceException when the list is empty, because Last is then null.
            var result = this.UndoItems.Last.Value;
            this.UndoItems.RemoveLast();
            return result;
        }

        public BcfTransaction PopRedo()
        {
            // Same precondition as PopUndo: the redo list must not be empty.
            var result = this.RedoItems.Last.Value;
            this.RedoItems.RemoveLast();
            return result;
        }

        public void ClearUndo()
        {
            this.UndoItems.Clear();
        }

        public void ClearRedo()
        {
            this.RedoItems.Clear();
        }

        public bool CanUndo()
        {
            return this.UndoItemCount > 0;
        }

        public bool CanRedo()
        {
            return this.RedoItemCount > 0;
        }

        #endregion
    }
}
