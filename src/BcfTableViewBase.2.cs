/*
 * Gives a table view its own row view type: each member reaches the untyped base storage (Items,
 * GetRowViewAt and the base IList members) and casts the result to TRowView. The base asks for new
 * row views through CreateRowViewInternal, which hands the builder on to the subclass's
 * CreateRowView. Adding, inserting and clearing through the generic list throw NotSupported.
 * Removal goes through the delete rules instead.
 */
namespace MelbeBex.ViewModel.Forms {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Collections;
    using System.ComponentModel;
    using MelbeBex.BusinessModel;

    [ToolboxItem(false)]
    public abstract class BcfTableViewBase<TRowView> : BcfTableViewBase, IList<TRowView> where TRowView : BcfRowView {
        /// <summary>
        /// Each concrete table view implements this to build its own row view type from the
        /// builder, and CreateRowViewInternal is how the base reaches it.
        /// </summary>
        protected abstract TRowView CreateRowView(BcfRowViewBuilder builder);

        protected BcfTableViewBase(BcfTableViewBuilder builder)
            : base(builder) {
        }

        public sealed override Type GetRowViewType() {
            return typeof(TRowView);
        }

        /// <summary>
        /// Converting this to the non-generic IList reaches that interface's members, so the
        /// explicit generic RemoveAt and indexer below share their logic.
        /// </summary>
        private IList ThisAsIList() {
            return this;
        }

        #region IList<TRowView> メンバ

        public TRowView this[int index] {
            get {
                return (TRowView)GetRowViewAt(index);
            }
        }

        internal sealed override BcfRowView CreateRowViewInternal(BcfRowViewBuilder builder) {
            return CreateRowView(builder);
        }

        public IEnumerator<TRowView> GetEnumerator() {
            return RowViews.GetEnumerator();
        }

        [Browsable(false)]
        public IEnumerable<TRowView> RowViews {
            get {
                // Cast is lazy, so an item that is not a TRowView throws InvalidCastException only
                // when enumeration reaches it.
                return Items.Cast<TRowView>();
            }
        }

        void IList<TRowView>.Insert(int index, TRowView item) {
            throw ExceptionBuilder.NotSupported();
        }
        void IList<TRowView>.RemoveAt(int index) {
            ThisAsIList().RemoveAt(index);
        }
        TRowView IList<TRowView>.this[int index] {
            get {
                return (TRowView)ThisAsIList()[index];
            }
            set {
                ThisAsIList()[index] = value;
            }
        }
        /// <summary>
        /// Returns false when deletion is off or the item is not in the list. A virtual row view is
        /// dropped from the list directly, while a real one returns whatever its own Delete
        /// returns.
        /// </summary>
        bool ICollection<TRowView>.Remove(TRowView item) {
            if(!AllowDelete)
                return false;
            var found = Items.Contains(item);
            if(found) {
                if(item.IsVirtual()) {
                    RemoveVirtualRowView(item);
                    return true;
                }
                else
                    return item.Delete();
            }
            return false;
        }
        bool ICollection<TRowView>.IsReadOnly {
            get { return true; }
        }
        void ICollection<TRowView>.Add(TRowView item) {
            throw ExceptionBuilder.NotSupported();
        }
        void ICollection<TRowView>.Clear() {
            throw ExceptionBuilder.NotSupported();
        }

        #endregion

        #region bool ICollection<TRowView>.Contains(TRowView item) ほか

        public bool Contains(TRowView item) {
            return Items.Contains(item);
        }
        public void CopyTo(TRowView[] array, int arrayIndex) {
            Items.CopyTo(array, arrayIndex);
        }
        public int IndexOf(TRowView item) {
            return Items.IndexOf(item);
        }

        /// <summary>
        /// These hide the base lookups with typed results. A null from the base passes through the
        /// cast, but a row view of another type throws InvalidCastException.
        /// </summary>
        public new TRowView GetRowView(BcfRow row) {
            return (TRowView)base.GetRowView(row);
        }
        public new TRowView GetContainedRowView(BcfRow row) {
            return (TRowView)base.GetContainedRowView(row);
        }
        public new TRowView GetRowViewAt(int index) {
            return (TRowView)base.GetRowViewAt(index);
        }

        #endregion
    }
}
