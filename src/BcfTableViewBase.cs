using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace MelbeBex.ViewModel.Forms
{
	/// <summary>
	/// Provides a base class for <see cref="BcfDefaultTableView">BcfDefaultTableView</see>, <see cref="BcfChildTableView">BcfChildTableView</see>, and <see cref="BcfCustomTableView">BcfCustomTableView</see>.
	/// </summary>
	[DebuggerDisplay ("{ViewType} - {Table}")]
	[ToolboxItem (false)]
	public abstract class BcfTableViewBase : BusinessModel.IBcfModelObject, ITypedList, IBindingListView, ICancelAddNew, IComponent
	{
		/// <summary>
		/// Rows that pass the filter, in display order; this is the list that binding clients index
		/// into. Rows that fail the filter are kept in filteredListField instead, so a row view is
		/// in at most one of the two lists.
		/// </summary>
		private readonly List<BcfRowView> innerListField;
		/// <summary>
		/// Stays null until some row fails the filter, and is set back to null when a filter pass
		/// leaves no row out, so callers must check for null before using it.
		/// </summary>
		private List<BcfRowView> filteredListField;
		private readonly BcfTableViewType viewTypeField;
		private readonly BusinessModel.BcfRelation relationField;
		private readonly BcfRowView parentRowViewField;
		private readonly BusinessModel.BcfTable tableField;
		private readonly BcfViewManager viewManagerField;
		/// <summary>
		/// Only the default view creates this dictionary; child and custom views leave it null and
		/// look rows up through the default view of the same table.
		/// </summary>
		private readonly Dictionary<BusinessModel.BcfRow, BcfRowView> rowDictionaryField;
		/// <summary>
		/// The single temporary row handed out by AddNew. It is created once and reused, and
		/// MeetsFilterCriteria always lets it through so a filter cannot hide a row the user is
		/// still entering.
		/// </summary>
		private BcfRowView fakeRowField;
		/// <summary>
		/// True only while this view is subscribed to a row collection event, so UnWire detaches a
		/// handler only if one was attached.
		/// </summary>
		private bool wiredUpField;
		private Func<BcfRowView, bool> filterFunctionField;
		private bool disposedField;
		private ListSortDescriptionCollection sortDescriptionsField = new ListSortDescriptionCollection ();

		/// <summary>
		/// Initializes a new instance of the <see cref="BcfTableViewBase" /> class.
		/// </summary>
		/// <param name="builder">A <see cref="BcfTableViewBuilder" /> object that constains the settings for the new instance.</param>
		/// <exception cref="System.InvalidOperationException">The <see cref="BcfTableViewBuilder.ViewType" /> value of <paramref name="builder" /> is not valid.</exception>
		protected BcfTableViewBase (BcfTableViewBuilder builder)
		{
			if (builder == null) {
				throw new ArgumentNullException ("builder");
			}

			// The list must exist before the switch below, because InsertRowView adds to it during
			// construction.
			innerListField = new List<BcfRowView> ();
			AllowDelete = true;
			viewTypeField = builder.ViewType;
			viewManagerField = builder.ViewManager;
			switch (builder.ViewType) {
				case BcfTableViewType.DefaultView:
					tableField = builder.Table;
					// The dictionary must be created before the loop, because InsertRowView adds
					// every non-virtual row to it.
					rowDictionaryField = new Dictionary<BusinessModel.BcfRow, BcfRowView> ();
					foreach (BusinessModel.BcfRow row in tableField.Rows) {
						// No sort is set yet, so each row goes to the end and the view starts in
						// the table's own row order.
						InsertRowView (CreateRowViewInternal (row, this, null));
					}
					ItemsInitialized = true;
					// The handler is attached only after the initial fill, so rows from the loop
					// are not added a second time through the event.
					tableField.Rows.RowCollectionChanged += RowCollectionChanged;
					wiredUpField = true;
					break;
				case BcfTableViewType.ChildView:
					parentRowViewField = builder.ParentRowView;
					relationField = builder.Relation;
					tableField = relationField.ChildTable;
					// When AddChildRows is false the child view starts empty and is not
					// subscribed; it only fills and follows its parent row once
					// InitializeChildViewItems is called.
					if (builder.AddChildRows) {
						InitializeChildViewItems ();
					}
					break;
				case BcfTableViewType.CustomView:
					tableField = builder.Table;
					filterFunctionField = builder.FilterFunction;
					// Custom views reuse the row views of the default view for the same table
					// instead of creating their own, so that view must already exist in the view
					// manager.
					InitializeChildViewItems ();
					break;
				default:
					throw new InvalidOperationException ("unknown builder.ViewType");
			}
		}

		#region Abstract Methods

		/// <summary>
		/// Returns the <see cref="System.Type">Type</see> of the <see cref="BcfRowView">BcfRowView</see> class associated with the <see cref="BcfTableViewBase">BcfTableViewBase</see>.
		/// </summary>
		/// <returns>The <see cref="System.Type">Type</see> of the <see cref="BcfRowView">BcfRowView</see> class associated with the <see cref="BcfTableViewBase">BcfTableViewBase</see>.</returns>
		public abstract Type GetRowViewType ();

		internal abstract BcfRowView CreateRowViewInternal (BcfRowViewBuilder builder);

		#endregion

		#region IList<BcfRowViewBase> Members

		/// <summary>
		/// Set once the first fill is done; UnWire checks it before detaching per-row handlers.
		/// </summary>
		internal bool ItemsInitialized;

		/// <summary>
		/// Gets an <c>IEnumerable&lt;<see cref="BcfRowView" />&gt;</c> for processing rows in this table view with LINQ.
		/// </summary>
		/// <value>An <c>IEnumerable&lt;<see cref="BcfRowView" />&gt;</c>.</value>
		[Browsable (false)]
		public IEnumerable<BcfRowView> BcfRowViews {
			get { return Items.AsEnumerable (); }
		}

		/// <summary>
		/// Gets an <c>IList</c> for accessing the row views in this table view directly.
		/// </summary>
		/// <value>An <c>IList</c>.</value>
		internal List<BcfRowView> Items {
			get { return innerListField; }
		}

		private ICollection ItemsCollection {
			get { return innerListField; }
		}

		private IList ItemsList {
			get { return innerListField; }
		}

		#endregion

		#region IBcfModelObject Members

		/// <summary>
		/// Gets the <see cref="BcfViewManager">BcfViewManager</see> that was used to create this <see cref="BcfTableViewBase">BcfTableViewBase</see>.
		/// </summary>
		/// <value>
		/// The <see cref="BcfViewManager">BcfViewManager</see>.
		/// </value>
		[Browsable (false)]
		public BcfViewManager ViewManager {
			get { return viewManagerField; }
		}

		/// <summary>
		/// Gets the <see cref="BcfRowView">BcfRowView</see> that is the parent of this table instance.
		/// </summary>
		/// <value>
		/// A <see cref="BcfRowView">BcfRowView</see> that is the parent of this table instance.
		/// </value>
		[Browsable (false)]
		public BcfRowView ParentRowView {
			get { return parentRowViewField; }
		}

		#endregion

		#region public properties

		/// <summary>
		/// Gets the <see cref="BusinessModel.BcfTable">BcfTable</see> that is being viewed.
		/// </summary>
		/// <value>
		/// The <see cref="BusinessModel.BcfTable">BcfTable</see> that is associated with this object.
		/// </value>
		[Browsable (false)]
		public BusinessModel.BcfTable Table {
			get { return tableField; }
		}

		/// <summary>
		/// Gets the <see cref="BusinessModel.BcfRelation">BcfRelation</see>.
		/// </summary>
		/// <value>
		/// The <see cref="BusinessModel.BcfRelation">BcfRelation</see> associated with this object, if <see cref="BcfTableViewType">ViewType</see>
		/// is <see cref="BcfTableViewType.ChildView">BcfTableViewType.ChildView</see>; otherwise <b>null</b>.
		/// </value>
		[Browsable (false)]
		public BusinessModel.BcfRelation Relation {
			get { return relationField; }
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return Items.GetEnumerator ();
		}

		#endregion

		/// <summary>
		/// Creates a new <see cref="BcfRowView">BcfRowView</see> and adds it to the end of the list.
		/// </summary>
		/// <returns>The newly created <see cref="BcfRowView">BcfRowView</see>.</returns>
		/// <remarks>
		/// Untill you modify the <see cref="BcfRowView">BcfRowView</see>, it is a temporary item,
		/// and gets removed by <see cref="ICancelAddNew.CancelNew">CancelNew</see>.
		/// </remarks>
		object IBindingList.AddNew ()
		{
			if (fakeRowField == null) {
				// The temporary row is built against the default view for this table, not against
				// this view, and is passed no source row.
				fakeRowField = CreateRowViewInternal (new BcfRowViewBuilder (null, viewManagerField.DefaultViews [tableField.Name], null, true));
			}
			// AddNew may be called again before the temporary row is cancelled; this check keeps
			// it from being listed twice.
			if (!innerListField.Contains (fakeRowField)) {
				innerListField.Add (fakeRowField);
			}
			return fakeRowField;
		}

		/// <summary>
		/// Creates a new virtual <see cref="BcfRowView">BcfRowView</see> and adds it to the end of the list.
		/// </summary>
		/// <param name="properties">
		/// A <see cref="System.Collections.Generic.Dictionary&lt;String, Object&gt;">Dictionary&lt;String, Object&gt;</see> that contains
		/// the underlying values for the <see cref="BcfPropertyViewBase">BcfPropertyViewBase</see> objects in the
		/// new <see cref="BcfRowView">BcfRowView</see>.
		/// </param>
		/// <returns>The <see cref="BcfRowView">BcfRowView</see> that was added.</returns>
		public BcfRowView AddVirtualRowView (Dictionary<string, object> properties)
		{
			BcfRowView virtualRowView = CreateRowViewInternal (new BcfRowViewBuilder (null, viewManagerField.DefaultViews [tableField.Name], properties, false));
			InsertRowView (virtualRowView);
			return virtualRowView;
		}

		/// <summary>
		/// Removes a virtual <see cref="BcfRowView">BcfRowView</see> from the list.
		/// </summary>
		/// <param name="virtualRowView">A virtual <see cref="BcfRowView">BcfRowView</see>.</param>
		public void RemoveVirtualRowView (BcfRowView virtualRowView)
		{
			if (virtualRowView == null) {
				throw new ArgumentNullException ("virtualRowView");
			}
			if (!virtualRowView.IsVirtual ()) {
				throw ExceptionBuilder.NotVirtual ();
			}
			DeleteRowView (virtualRowView);
		}

		void IBindingList.AddIndex (PropertyDescriptor property)
		{
			throw ExceptionBuilder.NotSupported ();
		}

		int IBindingList.Find (PropertyDescriptor property, object key)
		{
			throw ExceptionBuilder.NotSupported ();
		}

		/// <summary>
		/// Called by binding clients; throwing here would break them, so the call is ignored.
		/// </summary>
		void IBindingList.RemoveIndex (PropertyDescriptor property)
		{
			// just ignore this. the underlying BcfRowViews don't use indicies.
		}

		bool IBindingList.AllowNew {
			// This returns false even though AddNew is implemented.
			get { return false; }
		}

		bool IBindingList.AllowEdit {
			get { return true; }
		}

		bool IBindingList.AllowRemove {
			get { return AllowDelete; }
		}

		/// <summary>
		/// Gets or sets the value indicating whether the rows in this BcfTableView object allow array removal using <see cref="List&lt;T&gt;.RemoveRange(int, int)">List&lt;T&gt;.RemoveRange(int, int)</see>
		/// or <see cref="IList.Remove(object)">IList.Remove(object)</see>.
		/// </summary>
		/// <value>
		/// A <see cref="Boolean" /> value indicating whether the rows in this BcfTableView object can be removed using <see cref="List&lt;T&gt;.RemoveRange(int, int)" /> or
		/// <see cref="IList.Remove(object)">IList.Remove(object)</see>.
		/// </value>
		public bool AllowDelete { get; set; }

		bool IBindingList.SupportsChangeNotification {
			get { return true; }
		}

		bool IBindingList.SupportsSearching {
			get { return false; }
		}

		/// <summary>
		/// This event signals when something has changed in the array.
		/// </summary>
		public event ListChangedEventHandler ListChanged;

		void ICollection.CopyTo (Array array, int index)
		{
			ItemsCollection.CopyTo (array, index);
		}

		/// <summary>
		/// Gets the number of rows in this table view.
		/// </summary>
		/// <value>A count of the rows in this table view.</value>
		[Browsable (false)]
		public int Count {
			get { return Items.Count; }
		}

		object ICollection.SyncRoot {
			get { return ItemsCollection.SyncRoot; }
		}

		bool ICollection.IsSynchronized {
			get { return ItemsCollection.IsSynchronized; }
		}

		int IList.Add (object value)
		{
			throw ExceptionBuilder.NotSupported ();
		}

		bool IList.Contains (object value)
		{
			return ItemsList.Contains (value);
		}

		void IList.Clear ()
		{
			throw ExceptionBuilder.NotSupported ();
		}

		int IList.IndexOf (object value)
		{
			return ItemsList.IndexOf (value);
		}

		void IList.Insert (int index, object value)
		{
			throw ExceptionBuilder.NotSupported ();
		}

		void IList.Remove (object value)
		{
			BcfRowView rowView = (BcfRowView)value;
			DeleteRowView (rowView);
		}

		/// <summary>
		/// Returns the index of the specified <see cref="BcfRowView" /> object.
		/// </summary>
		/// <param name="rowView">
		/// The <see cref="BcfRowView" /> whose index is being retrieved.
		/// </param>
		/// <returns>
		/// A value indicating the index of <paramref name="rowView" />, or -1 if <paramref name="rowView" /> is not in the <see cref="BcfTableViewBase" /> object.
		/// </returns>
		public int IndexOf (BcfRowView rowView)
		{
			return ItemsList.IndexOf (rowView);
		}

		private void DeleteRowView (BcfRowView rowView)
		{
			// Virtual rows have no source row, so they are only taken out of the view. Other rows
			// are deleted in the model, and the view then drops them when the row collection
			// change event arrives.
			if (rowView.IsVirtual ()) {
				RemoveRowView (rowView);
			} else {
				rowView.Delete ();
			}
		}

		void IList.RemoveAt (int index)
		{
			BcfRowView rowView = Items [index];
			DeleteRowView (rowView);
		}

		object IList.this [int index] {
			get { return ItemsList [index]; }
			set { throw ExceptionBuilder.NotSupported (); }
		}

		bool IList.IsReadOnly {
			get { return true; }
		}

		bool IList.IsFixedSize {
			get { return false; }
		}

		#region ITypedList Members

		string ITypedList.GetListName (PropertyDescriptor[] listAccessors)
		{
			if (listAccessors == null || listAccessors.Length == 0) {
				return tableField.Name;
			}
			// When accessors are given, the last one is taken to be a child relation descriptor;
			// any other descriptor type makes this cast throw.
			return ((BcfChildViewPropertyDescriptor)listAccessors [listAccessors.Length - 1]).Relation.Name;
		}

		PropertyDescriptorCollection ITypedList.GetItemProperties (PropertyDescriptor[] listAccessors)
		{
			// Null or an empty array falls back to this table, as in GetListName.
			if (listAccessors == null || listAccessors.Length == 0) {
				return viewManagerField.GetRowViewProperties (tableField);
			}
			PropertyDescriptor propertyDescriptor = listAccessors [listAccessors.Length - 1];
			BcfChildViewPropertyDescriptor childPropertyDescriptor = propertyDescriptor as BcfChildViewPropertyDescriptor;
			if (childPropertyDescriptor != null) {
				return viewManagerField.GetRowViewProperties (childPropertyDescriptor.Relation.ChildTable);
			}
			return propertyDescriptor.GetChildProperties ();
		}

		/// <summary>
		/// Gets the collection of <see cref="BcfPropertyViewBase">BcfPropertyViewBase</see> objects for the <see cref="BusinessModel.BcfTable">BcfTable</see>.
		/// </summary>
		/// <returns>The collection of <see cref="BcfPropertyViewBase">BcfPropertyViewBase</see> objects.</returns>
		public PropertyDescriptorCollection GetRowViewProperties ()
		{
			return viewManagerField.GetRowViewProperties (tableField);
		}

		/// <summary>
		/// Gets the name of the <see cref="BusinessModel.BcfTable">BcfTable</see> or the relation.
		/// </summary>
		/// <value>The name of the <see cref="BusinessModel.BcfTable">BcfTable</see> or the relation.</value>
		[Browsable (false)]
		public string Name {
			get {
				if (relationField == null) {
					return Table.Name;
				}
				return relationField.Name;
			}
		}

		#endregion

		/// <summary>
		/// Gets the <see cref="BcfRowView">BcfRowView</see> at index <paramref name="index">index</paramref>.
		/// </summary>
		/// <remarks>
		/// This method is useful for processing the rows in the table view in a <c>for</c> loop.
		/// </remarks>
		/// <param name="index">The zero-based index of the row view to return.</param>
		/// <returns>The <see cref="BcfRowView">BcfRowView</see> at index <paramref name="index">index</paramref>.</returns>
		public BcfRowView GetRowViewAt (int index)
		{
			return innerListField [index];
		}

		private void InsertRowView (BcfRowView rowView)
		{
			int rowIndex = -1;
			// A row that fails the filter is still tracked, so it can come back when the filter
			// changes, but it is kept out of the bound list and no ItemAdded event is raised for
			// it.
			if (!MeetsFilterCriteria (rowView)) {
				if (filteredListField == null) {
					filteredListField = new List<BcfRowView> ();
				}
				filteredListField.Add (rowView);
			} else {
				rowIndex = FindRowIndexForInsert (rowView);
				InsertAndWireUp (rowView, rowIndex);
			}
			// The dictionary maps source rows to views, so virtual rows, which have no source row,
			// are left out of it.
			if (ViewType == BcfTableViewType.DefaultView && !rowView.IsVirtual ()) {
				rowDictionaryField.Add (rowView.GetRow (), rowView);
			}
			// rowIndex stays -1 when the row went to the filtered list.
			if (rowIndex != -1) {
				OnListChanged (new ListChangedEventArgs (ListChangedType.ItemAdded, rowIndex));
			}
		}

		private int FindRowIndexForInsert (BcfRowView rowView)
		{
			// With no sort the new row goes at the end. With a sort it goes just before the first
			// row that compares greater, so rows that compare equal keep the order in which they
			// arrived.
			int rowIndex = Count;
			if (IsSorted) {
				BcfListSortComparer<BcfRowView> comparer = new BcfListSortComparer<BcfRowView> (SortDescriptions);
				for (int i = 0; i < Count; i++) {
					int result = comparer.Compare (innerListField [i], rowView);
					// The comparer returns -1, 0 or 1, so a result of 1 means greater.
					if (result == 1) {
						rowIndex = i;
						break;
					}
				}
			}
			return rowIndex;
		}

		private void InsertAndWireUp (BcfRowView rowView, int rowIndex)
		{
			innerListField.Insert (rowIndex, rowView);
			// Every row in the bound list carries this handler, and RemoveAndUnWire takes it off
			// again; rows in the filtered list have none.
			rowView.ItemChanged += RaiseItemChanged;
		}

		private void RemoveRowView (BcfRowView rowView)
		{
			if (filteredListField != null && filteredListField.Contains (rowView)) {
				filteredListField.Remove (rowView);
			} else {
				// Read the index before removing the row, because the ItemDeleted event must
				// report where the row was.
				int rowIndex = Items.IndexOf (rowView);
				RemoveAndUnWire (rowView);
				OnListChanged (new ListChangedEventArgs (ListChangedType.ItemDeleted, rowIndex, rowIndex));
			}
			// Only the default view owns its row views, so only it unwires them. Child and custom
			// views share the default view's row views and must leave them wired.
			if (ViewType == BcfTableViewType.DefaultView) {
				rowView.UnWire ();
				if (!rowView.IsVirtual ()) {
					rowDictionaryField.Remove (rowView.GetRow ());
				}
			}
		}

		private void RemoveAndUnWire (BcfRowView rowView)
		{
			innerListField.Remove (rowView);
			UnWireRow (rowView);
		}

		private void UnWireRow (BcfRowView rowView)
		{
			rowView.ItemChanged -= RaiseItemChanged;
		}

		#region BcfRowView GetXxxRowView methods

		/// <summary>
		/// Returns the corresponding <see cref="BcfRowView">BcfRowView</see> for the given <see cref="BusinessModel.BcfRow">BcfRow</see>.
		/// </summary>
		/// <param name="row">The instance of <see cref="BusinessModel.BcfRow">BcfRow</see>.</param>
		/// <returns>The corresponding <see cref="BcfRowView">BcfRowView</see>.</returns>
		public BcfRowView GetRowView (BusinessModel.BcfRow row)
		{
			if (row == null) {
				return null;
			}
			if (ViewType == BcfTableViewType.ChildView) {
				// Child views have no dictionary of their own and use the row views of the table's
				// default view.
				return viewManagerField.DefaultViews [tableField.Name].GetRowView (row);
			}
			if (ViewType == BcfTableViewType.DefaultView) {
				BcfRowView cached;
				rowDictionaryField.TryGetValue (row, out cached);
				return cached;
			}
			if (ViewType == BcfTableViewType.CustomView) {
				BcfRowView result = viewManagerField.DefaultViews [tableField.Name].GetRowView (row);
				if (result == null) {
					// The default view may not list this row, for example a virtual row, so the
					// rows this view holds itself are searched as a last resort.
					result = AllRowViews ().FirstOrDefault (rv => rv.GetRow () == row);
				}
				return result;
			}
			throw new InvalidOperationException ("unknown builder.ViewType");
		}

		/// <summary>
		/// Returns the corresponding <see cref="BcfRowView">BcfRowView</see> for the given <see cref="BusinessModel.BcfRow">BcfRow</see>
		/// only if that row is currently inside this table.
		/// </summary>
		/// <param name="row">The instance of <see cref="BusinessModel.BcfRow">BcfRow</see>.</param>
		/// <returns>The corresponding <see cref="BcfRowView">BcfRowView</see>, or <b>null</b> if the row is not currently in the table.</returns>
		public BcfRowView GetContainedRowView (BusinessModel.BcfRow row)
		{
			BcfRowView result = GetRowView (row);
			if (result == null) {
				return null;
			}
			// GetRowView can return a shared row view from the default view, so it is checked
			// against this view's own visible rows.
			if (!Items.Contains (result)) {
				return null;
			}
			return result;
		}

		#endregion

		private void RaiseItemChanged (object sender, EventArgs e)
		{
			BcfRowView rowView = (BcfRowView)sender;
			int index = Items.IndexOf (rowView);
			// Rows hidden by the filter are not in Items, so changes to them raise no event.
			if (index != -1) {
				OnListChanged (new ListChangedEventArgs (ListChangedType.ItemChanged, index, index));
			}
		}

		internal void InitializeChildViewItems ()
		{
			// A virtual parent has no source row, so it has no related rows to show or to follow.
			if (ViewType == BcfTableViewType.ChildView && !parentRowViewField.IsVirtual ()) {
				BusinessModel.BcfRelatedRowsCell relationshipCell = parentRowViewField.GetRow ().GetRelatedRowsCell (relationField);
				foreach (BusinessModel.BcfRow row in relationshipCell.ChildRows) {
					// Child rows are not new row views; each is the default view's row view for
					// that row.
					InsertRowView (GetRowView (row));
				}
				relationshipCell.ChildRows.RowCollectionChanged += RowCollectionChanged;
				wiredUpField = true;
			}
			if (ViewType == BcfTableViewType.CustomView) {
				BcfTableViewBase tableView = viewManagerField.DefaultViews [tableField.Name];
				foreach (BcfRowView newRowView in tableView.AllRowViews ()) {
					InsertRowView (newRowView);
				}
				// Custom views do not react at once. The change is queued with the view manager,
				// so the default view can create its row view first; handling it here straight
				// away could find no row view to insert.
				tableField.Rows.RowCollectionChanged += RowCollectionChangedDeferred;
				wiredUpField = true;
			}
			ItemsInitialized = true;
		}

		internal void UnWire ()
		{
			if (ItemsInitialized) {
				foreach (BcfRowView rowView in Items) {
					UnWireRow (rowView);
				}
			}
			if (wiredUpField) {
				switch (ViewType) {
					case BcfTableViewType.DefaultView:
						tableField.Rows.RowCollectionChanged -= RowCollectionChanged;
						break;
					case BcfTableViewType.ChildView:
						if (!parentRowViewField.IsVirtual ()) {
							BusinessModel.BcfRelatedRowsCell relationshipCell = parentRowViewField.GetRow ().GetRelatedRowsCell (relationField);
							relationshipCell.ChildRows.RowCollectionChanged -= RowCollectionChanged;
						}
						break;
					case BcfTableViewType.CustomView:
						tableField.Rows.RowCollectionChanged -= RowCollectionChangedDeferred;
						break;
				}
				wiredUpField = false;
			}
			// Cleanup runs on every call, even when nothing was wired up.
			Cleanup ();
		}

		/// <summary>
		/// Performs any immediately required UnWireing
		/// from the parent object, so that this object can cleanly separate from
		/// the rest of the object model.
		/// </summary>
		protected virtual void Cleanup ()
		{
		}

		private void OnListChanged (ListChangedEventArgs e)
		{
			// While the parent row has pending changes, list notifications from this child view
			// are dropped. A binding client may need a Reset once the parent row is unchanged
			// again.
			if (ParentRowView != null && ParentRowView.GetRow ().GetRowState () != BusinessModel.BcfRowState.Unchanged) {
				return;
			}
			ListChangedEventHandler listChangedHandler = ListChanged;
			if (listChangedHandler != null) {
				listChangedHandler (this, e);
			}
		}

		private BcfRowView CreateRowViewInternal (BusinessModel.BcfRow row, BcfTableViewBase tableView, Dictionary<string, object> virtualProperties)
		{
			return CreateRowViewInternal (new BcfRowViewBuilder (row, tableView, virtualProperties, false));
		}

		private void RowCollectionChangedDeferred (object sender, BusinessModel.BcfRowCollectionChangedEventArgs e)
		{
			ViewManager.AddPendingCustomListChangedTask (() => RowCollectionChanged (sender, e));
		}

		private void RowCollectionChanged (object sender, BusinessModel.BcfRowCollectionChangedEventArgs e)
		{
			if (e.Action == BusinessModel.BcfRowCollectionChangeType.Add) {
				BcfRowView newRowView;
				if (ViewType == BcfTableViewType.DefaultView) {
					// Only the default view creates a row view for a new row; other views look up
					// the one that the default view made.
					newRowView = CreateRowViewInternal (e.Row, this, null);
				} else {
					newRowView = GetRowView (e.Row);
				}
				// A deferred Add finds no row view when the default view has already dropped the row.
				if (newRowView != null) {
					InsertRowView (newRowView);
				}
			} else {
				// When the action is not Add, the row is treated as removed.
				BcfRowView rowView = GetRowView (e.Row);
				if (rowView != null) {
					RemoveRowView (rowView);
				}
			}
		}

		private IEnumerable<BcfRowView> AllRowViews ()
		{
			// Rows hidden by the filter are included as well, so lookups and custom views also see
			// rows that are not shown at the moment.
			IEnumerable<BcfRowView> rowsViews = Items.AsEnumerable ();
			if (filteredListField != null) {
				rowsViews = rowsViews.Concat (filteredListField);
			}
			return rowsViews;
		}

		/// <summary>
		/// Applies a sort to a column identified by name.
		/// </summary>
		/// <param name="columnName">The name of the column to sort by.</param>
		/// <param name="direction">The direction to sort by.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="columnName">columnName</paramref> is null.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="columnName">columnName</paramref> does not match any
		/// property or column in this view.
		/// </exception>
		public virtual void ApplySort (string columnName, ListSortDirection direction)
		{
			if (columnName == null) {
				throw new ArgumentNullException ("columnName");
			}
			PropertyDescriptor property = GetRowViewProperties () [columnName];

			if (property == null) {
				throw ExceptionBuilder.ColumnNameNotFound (columnName);
			}
			ApplySort (property, direction);
		}

		/// <summary>
		/// Applies a sort to a column identified by a <see cref="PropertyDescriptor">PropertyDescriptor</see>.
		/// </summary>
		/// <param name="property">A <see cref="PropertyDescriptor">PropertyDescriptor</see> that describes the column to sort by.</param>
		/// <param name="direction">The direction to sort by.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="property">property</paramref> is null.
		/// </exception>
		public virtual void ApplySort (PropertyDescriptor property, ListSortDirection direction)
		{
			if (property == null) {
				throw new ArgumentNullException ("property");
			}
			if (SortDescriptions.Count == 0) {
				ApplySort (new ListSortDescriptionCollection (new[] { new ListSortDescription (property, direction) }));
			} else {
				IEnumerable<ListSortDescription> sortDescriptions = new[] { new ListSortDescription (property, direction) };
				// The new column becomes the primary key and any earlier sort on the same property
				// name is dropped. For example, with sorts B then C, sorting on C gives C then B.
				sortDescriptions = sortDescriptions.Concat (SortDescriptions.Cast<ListSortDescription> ().Where (s => s.PropertyDescriptor.Name != property.Name));
				ApplySort (new ListSortDescriptionCollection (sortDescriptions.ToArray ()));
			}
		}

		/// <summary>
		/// Removes the sort by applying an empty set of sorts.
		/// </summary>
		public virtual void RemoveSort ()
		{
			// An empty collection makes IsSorted false. The rows keep their current order rather
			// than going back to the original order.
			ApplySort (new ListSortDescriptionCollection ());
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="BcfTableViewBase">BcfTableViewBase</see> supports sorting.  This always returns <b>true</b>.
		/// </summary>
		/// <value><b>true</b>.</value>
		bool IBindingList.SupportsSorting {
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether the view is sorted.
		/// </summary>
		/// <value>
		/// <b>true</b> if the view has been sorted; otherwise, <b>false</b>.
		/// </value>
		[Browsable (false)]
		public virtual bool IsSorted {
			get { return sortDescriptionsField.Count != 0; }
		}

		/// <summary>
		/// Gets a <see cref="PropertyDescriptor">PropertyDescriptor</see> that represents the property
		/// this <see cref="BcfTableViewBase">BcfTableViewBase</see> is sorted by.
		/// </summary>
		/// <value>
		/// A <see cref="PropertyDescriptor">PropertyDescriptor</see> that represents
		/// the property this <see cref="BcfTableViewBase">BcfTableViewBase</see> is sorted by.
		/// </value>
		[Browsable (false)]
		public virtual PropertyDescriptor SortProperty {
			get {
				if (sortDescriptionsField.Count != 0) {
					return sortDescriptionsField [0].PropertyDescriptor;
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the direction of the <see cref="SortProperty">SortProperty</see>.
		/// </summary>
		/// <value>
		/// One of the <see cref="ListSortDirection">ListSortDirection</see> values.
		/// </value>
		[Browsable (false)]
		public virtual ListSortDirection SortDirection {
			get {
				if (sortDescriptionsField.Count != 0) {
					return sortDescriptionsField [0].SortDirection;
				}
				// When there is no sort this reports Descending.
				return ListSortDirection.Descending;
			}
		}

		/// <summary>
		/// Applies a set of sorts to the view.
		/// </summary>
		/// <param name="sorts">
		/// A <see cref="ListSortDescriptionCollection">ListSortDescriptionCollection</see> that contains the sorts to apply to the view.
		/// </param>
		public virtual void ApplySort (ListSortDescriptionCollection sorts)
		{
			SortInternal (sorts, true);
		}

		/// <summary>
		/// Sorts the rows in the view once, without keeping the sorts as the view's sort descriptions.
		/// </summary>
		/// <param name="sorts">
		/// A <see cref="ListSortDescriptionCollection">ListSortDescriptionCollection</see> 
		/// that contains the sorts to use.
		/// </param>
		public virtual void Sort (ListSortDescriptionCollection sorts)
		{
			SortInternal (sorts, false);
		}

		private void SortInternal (ListSortDescriptionCollection sorts, bool setSort)
		{
			// A snapshot is taken so that a Reset is raised only when the order really changes;
			// re-applying the same sort raises no event.
			var originalOrder = innerListField.ToList ();
			if (sorts.Count != 0) {
				innerListField.Sort (new BcfListSortComparer<BcfRowView> (sorts));
			}
			if (setSort) {
				sortDescriptionsField = sorts;
			}
			// The order is compared even when no sort was done, so a bare RemoveSort never raises
			// Reset.
			if (!originalOrder.SequenceEqual (innerListField)) {
				OnListChanged (new ListChangedEventArgs (ListChangedType.Reset, -1));
			}
		}

		/// <summary>
		/// Gets a <see cref="ListSortDescriptionCollection">ListSortDescriptionCollection</see> that contains
		/// all the <see cref="ListSortDescription">ListSortDescription</see> objects currently applied to this instance.
		/// </summary>
		/// <value>
		/// A <see cref="ListSortDescriptionCollection">ListSortDescriptionCollection</see>.
		/// </value>
		[Browsable (false)]
		public ListSortDescriptionCollection SortDescriptions {
			get { return sortDescriptionsField; }
		}

		/// <summary>
		/// Gets whether the list supports advanced sorting.
		/// </summary>
		/// <value>
		/// This always returns <b>true</b>.
		/// </value>
		bool IBindingListView.SupportsAdvancedSorting {
			get { return true; }
		}

		/// <summary>
		/// Not supported; does nothing.
		/// </summary>
		void IBindingListView.RemoveFilter ()
		{
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		string IBindingListView.Filter {
			get { return string.Empty; }
			set {
			}
		}

		/// <summary>
		/// Gets a value indicating whether this list supports filtering. Always returns <b>false</b>.
		/// </summary>
		bool IBindingListView.SupportsFiltering {
			get { return false; }
		}

		/// <summary>
		/// Gets or sets the function used to filter the row views.  Setting it reapplies the filter.
		/// </summary>
		[Browsable (false)]
		public Func<BcfRowView, bool> FilterFunction {
			get {
				return filterFunctionField;
			}
			set {
				filterFunctionField = value;
				ApplyFilter ();
			}
		}

		private bool MeetsFilterCriteria (BcfRowView rowView)
		{
			if (rowView == null) {
				throw new ArgumentNullException ("rowView");
			}
			if (FilterFunction == null) {
				return true;
			}
			if (rowView == fakeRowField) {
				return true;
			}
			// The filter function is only called for non-null rows other than the temporary AddNew
			// row.
			return FilterFunction (rowView);
		}

		/// <summary>
		/// Gets the <see cref="BcfTableViewType">BcfTableViewType</see> of this object.
		/// </summary>
		/// <value>The view type, as a <see cref="BcfTableViewType">BcfTableViewType</see>.</value>
		[Browsable (false)]
		public BcfTableViewType ViewType {
			get { return viewTypeField; }
		}

		private void ApplyFilterInternal (bool multipleChangesExpected)
		{
			BcfRowView[] allRowViews;
			if (filteredListField != null) {
				// Visible and hidden rows are put together so that every row is tested again
				// against the current filter.
				allRowViews = innerListField.Concat (filteredListField).ToArray ();
			} else {
				allRowViews = innerListField.ToArray ();
			}
			var newList = new List<BcfRowView> ();
			var newFiltered = new List<BcfRowView> ();
			foreach (BcfRowView rowView in allRowViews) {
				if (MeetsFilterCriteria (rowView)) {
					newList.Add (rowView);
				} else {
					newFiltered.Add (rowView);
				}
			}
			// ToArray takes a copy first, because RemoveAndUnWire changes innerListField during
			// the loop.
			foreach (var rangeToRemove in innerListField.Except (newList).ToArray ()) {
				RemoveAndUnWire (rangeToRemove);
			}
			foreach (BcfRowView rowViewToAdd in newList.Except (innerListField)) {
				// Under multipleChangesExpected, rows are simply added at the end, which is
				// cheaper than searching for the sorted position each time. The full sort below
				// puts the list in order anyway.
				int rowIndex = multipleChangesExpected ? Items.Count : FindRowIndexForInsert (rowViewToAdd);
				InsertAndWireUp (rowViewToAdd, rowIndex);
			}
			filteredListField = newFiltered.Count == 0 ? null : newFiltered;
			// This sort runs on every call, even with no sort descriptions; in that case the
			// comparer decides the order.
			innerListField.Sort (new BcfListSortComparer<BcfRowView> (SortDescriptions));
			// A Reset is always raised here, even when the filter left the list unchanged.
			OnListChanged (new ListChangedEventArgs (ListChangedType.Reset, -1));
		}

		/// <summary>
		/// Recalculates the applied filter.  This method must be called after a filter function changes, or the
		/// changes to values that affect the filtering result need to be changed with <see cref="ListChanged">ListChanged</see> event.
		/// </summary>
		/// <param name="multipleChangesExpected">If multiple changes are expected, performance will be faster because sorting will not be done with every change.</param>
		public void ApplyFilter (bool multipleChangesExpected)
		{
			ApplyFilterInternal (multipleChangesExpected);
		}

		/// <summary>
		/// Recalculates the applied filter.  This method must be called after a filter changes, or the
		/// changes to values that affect the filtering result need to be changed with <see cref="ListChanged">ListChanged</see> event.
		/// </summary>
		public void ApplyFilter ()
		{
			ApplyFilter (false);
		}

		void ICancelAddNew.CancelNew (int itemIndex)
		{
			// Only the temporary AddNew row can be cancelled; any other row at that index is left
			// alone.
			if (innerListField [itemIndex] == fakeRowField) {
				innerListField.RemoveAt (itemIndex);
			}
		}

		void ICancelAddNew.EndNew (int itemIndex)
		{
		}

		/// <summary>
		/// Occurs when the component is disposed by a call to the <see cref="Dispose()">Dispose</see> method.
		/// </summary>
		public event EventHandler Disposed;

		ISite IComponent.Site { get; set; }

		/// <summary>
		/// Gets whether this object has been disposed.
		/// </summary>
		[Browsable (false)]
		public bool IsDisposed {
			get { return disposedField; }
		}

		/// <summary>
		/// Releases all resources used by this <see cref="BcfTableViewBase">BcfTableViewBase</see>.
		/// </summary>
		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Performs the work of releasing, or resetting, unmanaged and managed resources.
		/// </summary>
		/// <param name="disposing"> Whether to release, or reset, managed (as well as unmanaged) resources.</param>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing) {
				// UnWire runs once, but the Disposed event is raised on every call to Dispose.
				if (!IsDisposed) {
					UnWire ();
				}
				disposedField = true;
				EventHandler disposedHandler = Disposed;
				if (disposedHandler != null) {
					disposedHandler (this, EventArgs.Empty);
				}
			}
		}
	}
}
