/*
 * Builds table views over one BcfDataSet and exposes them to Windows Forms data binding through
 * IListSource. The constructor caches property descriptors per table, creates the default views,
 * builds the internal list, subscribes to the data set's event-release start and end, and runs any
 * queued work. That internal list holds a single item, a custom type descriptor whose properties
 * are the table views, or binding sources for the navigable variant. While the data set releases
 * events, callers queue actions through the AddPending methods. When the release ends, these
 * actions run in three fixed phases: list creation, custom list changes and item changes.
 */
namespace MelbeBex.ViewModel.Forms
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Threading;
	using MelbeBex.BusinessModel;

	/// <summary>
	/// ToolboxItem(false) keeps this component out of the designer toolbox.
	/// </summary>
	[System.ComponentModel.ToolboxItem(false)]
	public class BcfViewManager : IListSource, IComponent, IDisposable
	{
		private readonly BcfDataSet dataSetField;
		internal readonly InternalViewManager _InternalViewManager;
		/// <summary>
		/// Column descriptors, plus child-view descriptors when classic binding is supported, per
		/// table; GetItemPropertiesInternal reads this, so it must be filled first.
		/// </summary>
		private readonly Dictionary<BcfTable, PropertyDescriptor[]> viewPropertyDescriptorsField;
		private readonly BcfTableViewFactory tableViewFactoryField;
		/// <summary>
		/// Final browsable row-view descriptors per table; GetRowViewProperties indexes it
		/// directly, so an unregistered table throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<BcfTable, PropertyDescriptorCollection> viewItemPropertyDescriptorsField;
		private readonly BcfReadOnlyModelObjectCollection<BcfTableViewBase> defaultViewsField;
		/// <summary>
		/// Held weakly so custom views the caller drops can be collected; UnWire disposes only the
		/// targets still alive.
		/// </summary>
		private readonly List<WeakReference<BcfTableViewBase>> customViewsField;
		private bool disposedField;

		private EventHandler disposedHandler;
		private EventHandler eventsReleaseStart;
		private EventHandler eventsReleaseEnd;
		/// <summary>
		/// True only while ExecutePendingTasks runs; its finally block resets it even when a task
		/// throws.
		/// </summary>
		internal bool ProcessingPendingTasks;
		private readonly List<Action> pendingItemChangedTasksField = new List<Action>();
		private readonly List<Action> pendingListCreateTasksField = new List<Action>();
		private readonly List<Action> pendingCustomListChangedTasksField = new List<Action>();
		/// <summary>
		/// Lazily built empty views keyed by table name with the default ordinal, case-sensitive
		/// comparer, so "Orders" and "orders" get separate entries.
		/// </summary>
		private readonly Dictionary<string, BcfTableViewBase> emptyViewsField = new Dictionary<string, BcfTableViewBase>();

		public BcfViewManager(BcfDataSet dataSet)
			: this(dataSet, null)
		{
		}

		protected BcfViewManager(BcfDataSet dataSet, BcfTableViewFactory tableViewFactory)
			: this(dataSet, tableViewFactory, m => new InternalViewManager(m, true))
		{
		}

		// ReSharper disable once MemberCanBeProtected.Global
		internal BcfViewManager(BcfDataSet dataSet, BcfTableViewFactory tableViewFactory, Func<BcfViewManager, InternalViewManager> createInternalViewManager)
		{
			if (dataSet == null)
			{
				throw new ArgumentNullException("dataSet");
			}

			this.dataSetField = dataSet;
			this.tableViewFactoryField = tableViewFactory;

			// A null factory falls back to the shared default, and the chosen factory is locked
			// before any type lookup is made on it.
			this.tableViewFactoryField = tableViewFactory ?? BcfTableViewFactory.Default;
			this.tableViewFactoryField.LockInstance();
			this.viewPropertyDescriptorsField = new Dictionary<BcfTable, PropertyDescriptor[]>();
			this.viewItemPropertyDescriptorsField = new Dictionary<BcfTable, PropertyDescriptorCollection>();
			this.customViewsField = new List<WeakReference<BcfTableViewBase>>();
			// Both descriptor caches are filled before any view is created.
			this.RegisterProperties();

			// The flag is raised around view creation, so code run during creation can queue work
			// instead of throwing; that work runs at the end of the constructor.
			this.ProcessingDataSetChanges = true;
			{
				this.defaultViewsField = this.CreateViews(dataSet);
			}
			this.ProcessingDataSetChanges = false;

			// Created after the default views because InternalViewManagerItemTypeDescriptor reads
			// DefaultViews when useTables is true.
			this._InternalViewManager = createInternalViewManager(this);
			this.WireUp();

			// Runs the tasks queued during CreateViews, with ProcessingDataSetChanges already
			// false.
			this.ExecutePendingTasks();
		}

		/// <summary>
		/// Queues work for the first phase of ExecutePendingTasks; it is accepted only while
		/// ProcessingDataSetChanges is true, otherwise InvalidOperationException is thrown.
		/// </summary>
		internal void AddPendingListCreateTask(Action action)
		{
			if (!this.ProcessingDataSetChanges)
			{
				throw new InvalidOperationException();
			}

			this.pendingListCreateTasksField.Add(action);
		}

		/// <summary>
		/// Queues work for the second phase, after every list-create task; the same flag rule
		/// applies.
		/// </summary>
		internal void AddPendingCustomListChangedTask(Action action)
		{
			if (!this.ProcessingDataSetChanges)
			{
				throw new InvalidOperationException();
			}

			this.pendingCustomListChangedTasksField.Add(action);
		}

		/// <summary>
		/// Item-changed work runs last and is accepted only while the data set is releasing events;
		/// during construction this throws unless DataSet.ReleasingEvents is already true.
		/// </summary>
		internal void AddPendingItemChangedTask(Action action)
		{
			if (!this.ProcessingDataSetChanges)
			{
				throw new InvalidOperationException();
			}

			if (!this.DeferPropertyChanged)
			{
				throw new InvalidOperationException();
			}

			this.pendingItemChangedTasksField.Add(action);
		}

		[System.ComponentModel.Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BcfDataSet DataSet
		{
			get
			{
				return this.dataSetField;
			}
		}

		[System.ComponentModel.Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BcfReadOnlyModelObjectCollection<BcfTableViewBase> DefaultViews
		{
			get
			{
				return this.defaultViewsField;
			}
		}

		/// <summary>
		/// Disposing is set before the teardown and is never reset, so it stays true after Dispose
		/// returns.
		/// </summary>
		public void Dispose()
		{
			this.Disposing = true;

			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		ISite IComponent.Site
		{
			get;
			set;
		}

		/// <summary>
		/// Lock-free subscription: it retries CompareExchange until no other thread has swapped the
		/// delegate between the read and the write. The other events below use the same pattern.
		/// </summary>
		public event EventHandler Disposed
		{
			add
			{
				EventHandler original = this.disposedHandler;
				EventHandler adding;
				do
				{
					adding = original;
					var combined = (EventHandler)Delegate.Combine(adding, value);
					original = Interlocked.CompareExchange(ref this.disposedHandler, combined, adding);
				}
				while (original != adding);
			}

			remove
			{
				EventHandler original = this.disposedHandler;
				EventHandler removing;
				do
				{
					removing = original;
					var combined = (EventHandler)Delegate.Remove(removing, value);
					original = Interlocked.CompareExchange(ref this.disposedHandler, combined, removing);
				}
				while (original != removing);
			}
		}

		public event EventHandler EventsReleaseStart
		{
			add
			{
				EventHandler original = this.eventsReleaseStart;
				EventHandler adding;
				do
				{
					adding = original;
					var combined = (EventHandler)Delegate.Combine(adding, value);
					original = Interlocked.CompareExchange(ref this.eventsReleaseStart, combined, adding);
				}
				while (original != adding);
			}

			remove
			{
				EventHandler original = this.eventsReleaseStart;
				EventHandler removing;
				do
				{
					removing = original;
					var combined = (EventHandler)Delegate.Remove(removing, value);
					original = Interlocked.CompareExchange(ref this.eventsReleaseStart, combined, removing);
				}
				while (original != removing);
			}
		}

		public event EventHandler EventsReleaseEnd
		{
			add
			{
				EventHandler original = this.eventsReleaseEnd;
				EventHandler adding;
				do
				{
					adding = original;
					var combined = (EventHandler)Delegate.Combine(adding, value);
					original = Interlocked.CompareExchange(ref this.eventsReleaseEnd, combined, adding);
				}
				while (original != adding);
			}

			remove
			{
				EventHandler original = this.eventsReleaseEnd;
				EventHandler removing;
				do
				{
					removing = original;
					var combined = (EventHandler)Delegate.Remove(removing, value);
					original = Interlocked.CompareExchange(ref this.eventsReleaseEnd, combined, removing);
				}
				while (original != removing);
			}
		}

		/// <summary>
		/// Binding receives the one-item InternalViewManager, not the views themselves.
		/// </summary>
		IList IListSource.GetList()
		{
			return this._InternalViewManager;
		}

		/// <summary>
		/// Tells binding that the single item exposes lists, namely the table views, as its
		/// properties.
		/// </summary>
		bool IListSource.ContainsListCollection
		{
			get
			{
				return true;
			}
		}

		private List<WeakReference<BcfTableViewBase>> CustomViews
		{
			get
			{
				return this.customViewsField;
			}
		}

		private void WireUp()
		{
			this.dataSetField.EventsReleaseStart += this.DataSetEventsReleaseStart;
			this.dataSetField.EventsReleaseEnd += this.DataSetEventsReleaseEnd;
		}

		/// <summary>
		/// Tears down in order: live custom views first, then each default view's row views, then
		/// the default view itself, and finally the data set subscriptions.
		/// </summary>
		private void UnWire()
		{
			BcfTableViewBase customView;
			// Iterates a snapshot, so changes to CustomViews during a view's Dispose do not break
			// the loop.
			foreach (WeakReference<BcfTableViewBase> reference in this.CustomViews.ToArray())
			{
				if (reference.TryGetTarget(out customView))
				{
					customView.Dispose();
				}
			}

			foreach (BcfTableViewBase tableView in this.DefaultViews)
			{
				foreach (BcfRowView rowView in tableView)
				{
					rowView.UnWire();
				}

				tableView.Dispose();
			}

			this.dataSetField.EventsReleaseStart -= this.DataSetEventsReleaseStart;
			this.dataSetField.EventsReleaseEnd -= this.DataSetEventsReleaseEnd;
		}

		/// <summary>
		/// The flag is set before subscribers are notified, so their handlers may already call the
		/// AddPending methods.
		/// </summary>
		private void DataSetEventsReleaseStart(object sender, EventArgs e)
		{
			this.ProcessingDataSetChanges = true;
			this.OnEventsReleaseStart(e);
		}

		protected virtual void OnEventsReleaseStart(EventArgs e)
		{
			EventHandler handler = this.eventsReleaseStart;
			if (handler != null)
			{
				handler.Invoke(this, e);
			}
		}

		/// <summary>
		/// The flag is cleared, then the queued work runs, then subscribers hear the end. Listeners
		/// therefore see finished views, and a task that tries to queue more work throws.
		/// </summary>
		private void DataSetEventsReleaseEnd(object sender, EventArgs e)
		{
			this.ProcessingDataSetChanges = false;
			this.ExecutePendingTasks();
			this.OnEventsReleaseEnd(e);
		}

		public bool ProcessingDataSetChanges
		{
			get;
			private set;
		}

		/// <summary>
		/// Item-change notifications are deferred only inside a release that this manager is
		/// tracking and that the data set reports as still running.
		/// </summary>
		public bool DeferPropertyChanged
		{
			get
			{
				return this.ProcessingDataSetChanges && this.DataSet.ReleasingEvents;
			}
		}

		protected virtual void OnEventsReleaseEnd(EventArgs e)
		{
			EventHandler handler = this.eventsReleaseEnd;
			if (handler != null)
			{
				handler.Invoke(this, e);
			}
		}

		/// <summary>
		/// Each queue is copied and cleared before its actions run. If a list-create action throws,
		/// the remaining actions of that phase are lost, while the custom-list and item queues stay
		/// intact for the next call.
		/// </summary>
		private void ExecutePendingTasks()
		{
			this.ProcessingPendingTasks = true;
			try
			{
				Action[] pendingTasks = this.pendingListCreateTasksField.ToArray();
				this.pendingListCreateTasksField.Clear();
				foreach (Action pending in pendingTasks)
				{
					pending.Invoke();
				}

				pendingTasks = this.pendingCustomListChangedTasksField.ToArray();
				this.pendingCustomListChangedTasksField.Clear();
				foreach (Action pending in pendingTasks)
				{
					pending.Invoke();
				}

				pendingTasks = this.pendingItemChangedTasksField.ToArray();
				this.pendingItemChangedTasksField.Clear();
				foreach (Action pending in pendingTasks)
				{
					pending.Invoke();
				}
			}
			finally
			{
				this.ProcessingPendingTasks = false;
			}
		}

		/// <summary>
		/// Two passes because GetItemPropertiesInternal for a table reads that table's entry
		/// written by the first pass; a table listed twice makes Add throw.
		/// </summary>
		private void RegisterProperties()
		{
			foreach (BcfTable table in this.dataSetField.Tables)
			{
				this.viewPropertyDescriptorsField.Add(table, this.GetBcfTablePropertyDescriptors(table).ToArray());
			}

			foreach (BcfTable table in this.dataSetField.Tables)
			{
				this.viewItemPropertyDescriptorsField.Add(table, this.GetItemPropertiesInternal(table));
			}
		}

		/// <summary>
		/// False when the runtime type implements ICurrencyManagerProvider; descriptors are then
		/// built without child-view relation properties.
		/// </summary>
		public bool SupportsClassicBinding()
		{
			return !(this is System.Windows.Forms.ICurrencyManagerProvider);
		}

		/// <summary>
		/// Column descriptors come first; with classic binding, a BcfChildViewPropertyDescriptor is
		/// appended for each parent relation whose child table has a row view type.
		/// </summary>
		private List<PropertyDescriptor> GetBcfTablePropertyDescriptors(BcfTable table)
		{
			var properties = table.Columns.Select(column => new BcfColumnPropertyDescriptor(column)).Cast<PropertyDescriptor>().ToList();
			if (this.SupportsClassicBinding())
			{
				properties = properties.Concat(
					table.ParentRelations
						.Where(relation => this.tableViewFactoryField.GetRowViewType(relation.ChildTable.Name) != null)
						.Select(relation => new BcfChildViewPropertyDescriptor(relation, this.GetChildViewType))).ToList();
			}

			return properties;
		}

		private Type GetChildViewType(BcfRelation relation)
		{
			return this.tableViewFactoryField.GetTableViewType(relation.ChildTable.Name);
		}

		private Type GetParentRowViewType(BcfRelation relation)
		{
			return this.tableViewFactoryField.GetRowViewType(relation.ParentTable.Name);
		}

		/// <summary>
		/// Tables whose row view type is null yield null and are filtered out, so DefaultViews can
		/// hold fewer entries than Tables.
		/// </summary>
		private BcfReadOnlyModelObjectCollection<BcfTableViewBase> CreateViews(BcfDataSet dataSet)
		{
			var result = new BcfReadOnlyModelObjectCollection<BcfTableViewBase>(
				new BcfModelObjectCollection<BcfTableViewBase>(
					dataSet.Tables.Select(this.CreateView).Where(view => view != null).ToArray()));
			return result;
		}

		private BcfTableViewBase CreateView(BcfTable table)
		{
			if (this.tableViewFactoryField.GetRowViewType(table.Name) == null)
			{
				return null;
			}

			return this.tableViewFactoryField.CreateView(table.Name, new BcfTableViewBuilder(this, table, BcfTableViewType.DefaultView));
		}

		/// <summary>
		/// Child view for a relation under one parent row view; no row-view-type check is made
		/// here, unlike the default-view overload.
		/// </summary>
		internal BcfTableViewBase CreateView(BcfRowView parentRowView, BcfRelation relation, bool initialize)
		{
			return this.tableViewFactoryField.CreateView(relation.ChildTable.Name, new BcfTableViewBuilder(this, parentRowView, relation, initialize));
		}

		public BcfTableViewBase CreateCustomView(string tableName)
		{
			return this.CreateCustomView(tableName, null);
		}

		/// <summary>
		/// A null name throws ArgumentNullException and an unknown name throws ArgumentException,
		/// both before anything is created.
		/// </summary>
		public BcfTableViewBase CreateCustomView(string tableName, Func<BcfRowView, bool> filterFunction)
		{
			if (tableName == null)
			{
				throw new ArgumentNullException("tableName");
			}

			if (this.DataSet.Tables.Contains(tableName) == false)
			{
				throw new ArgumentException("table not found", "tableName");
			}

			BcfTable table = this.DataSet.Tables[tableName];

			BcfTableViewBase view = this.tableViewFactoryField.CreateView(table.Name, new BcfTableViewBuilder(this, table, BcfTableViewType.CustomView, filterFunction));
			// Only a weak reference is kept, so the caller's reference keeps the view alive.
			this.CustomViews.Add(new WeakReference<BcfTableViewBase>(view));
			// The filter is applied before the view is returned, so the caller never sees it
			// unfiltered.
			view.ApplyFilter(true);
			return view;
		}

		/// <summary>
		/// Merges three sources with precedence rules. A coded property is dropped when a relation
		/// descriptor has the same name. A column is dropped when a coded property has its name.
		/// The order is coded, then columns, then related, and non-browsable entries are removed.
		/// Example: coded Name and Orders, columns Name and Id, and relation Orders give coded
		/// Name, column Id and related Orders.
		/// </summary>
		private PropertyDescriptorCollection GetItemPropertiesInternal(BcfTable table)
		{
			var codedProperties = TypeDescriptor.GetProperties(this.tableViewFactoryField.GetRowViewType(table.Name)).Cast<PropertyDescriptor>();
			var related = this.viewPropertyDescriptorsField[table].OfType<BcfChildViewPropertyDescriptor>();
			IEnumerable<PropertyDescriptor> column = this.viewPropertyDescriptorsField[table].Where(p => p is BcfColumnPropertyDescriptor).Where(p => codedProperties.All(cp => cp.Name != p.Name));
			IEnumerable<PropertyDescriptor> coded = codedProperties.Where(p => related.All(relatedProp => relatedProp.Name != p.Name)).Select(p => new BcfCodedPropertyDescriptor(p));
			IEnumerable<PropertyDescriptor> properties = coded.Concat(column).Concat(related).Where(p => p.IsBrowsable);
			return new PropertyDescriptorCollection(properties.ToArray());
		}

		internal PropertyDescriptorCollection GetRowViewProperties(BcfTable table)
		{
			return this.viewItemPropertyDescriptorsField[table];
		}

		/// <summary>
		/// UnWire runs at most once, but the Disposed event is raised on every call with disposing
		/// true, including repeated calls.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!this.disposedField)
				{
					this.UnWire();
				}

				this.disposedField = true;

				EventHandler handler = this.disposedHandler;
				if (handler != null)
				{
					handler.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public bool Disposing
		{
			get;
			private set;
		}

		/// <summary>
		/// The first call per table creates a custom view whose filter rejects every row; later
		/// calls return that same cached instance. An unknown table throws before anything is
		/// cached.
		/// </summary>
		public BcfTableViewBase GetDefaultEmptyView(string tableName)
		{
			BcfTableViewBase emptyView;
			if (this.emptyViewsField.TryGetValue(tableName, out emptyView))
			{
				return emptyView;
			}

			emptyView = this.CreateCustomView(tableName, rowView => false);
			this.emptyViewsField.Add(tableName, emptyView);
			return emptyView;
		}

		/// <summary>
		/// The single list item that binding inspects; its properties are the table views when
		/// useTables is true, otherwise it starts empty.
		/// </summary>
		internal class InternalViewManagerItemTypeDescriptor : CustomTypeDescriptor
		{
			private PropertyDescriptorCollection propertyDescriptorCollectionField;

			public InternalViewManagerItemTypeDescriptor(InternalViewManager internalViewManager, bool useTables)
			{
				if (useTables)
				{
					var properties = internalViewManager.ViewManager.DefaultViews.Select(v => new BcfTableViewPropertyDescriptor(v)).Cast<PropertyDescriptor>().ToList();
					this.propertyDescriptorCollectionField = new PropertyDescriptorCollection(properties.ToArray());
				}
				else
				{
					this.propertyDescriptorCollectionField = PropertyDescriptorCollection.Empty;
				}
			}

			public override PropertyDescriptorCollection GetProperties()
			{
				return this.propertyDescriptorCollectionField;
			}

			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				return this.GetProperties();
			}

			/// <summary>
			/// The descriptor itself is the owner of each property, since binding treats it as the
			/// item.
			/// </summary>
			public override object GetPropertyOwner(PropertyDescriptor pd)
			{
				return this;
			}

			/// <summary>
			/// Builds a new collection instead of changing the old one, so collections already
			/// handed out are left unchanged.
			/// </summary>
			public void Add(BcfBindingSourcePropertyDescriptor propertyDescriptor)
			{
				var temp = this.propertyDescriptorCollectionField.Cast<PropertyDescriptor>().ToList();
				temp.Add(propertyDescriptor);
				this.propertyDescriptorCollectionField = new PropertyDescriptorCollection(temp.ToArray());
			}

			/// <summary>
			/// Removes the first matching descriptor; when none matches, the collection is rebuilt
			/// with the same contents.
			/// </summary>
			public void Remove(BcfBindingSourcePropertyDescriptor propertyDescriptor)
			{
				var temp = this.propertyDescriptorCollectionField.Cast<PropertyDescriptor>().ToList();
				temp.Remove(propertyDescriptor);
				this.propertyDescriptorCollectionField = new PropertyDescriptorCollection(temp.ToArray());
			}
		}

		/// <summary>
		/// Read-only, fixed-size list with exactly one element, the type descriptor; every mutating
		/// IList member throws NotSupported.
		/// </summary>
		internal class InternalViewManager : ReadOnlyCollectionBase, IList, ITypedList
		{
			private readonly BcfViewManager viewManagerField;
			private readonly InternalViewManagerItemTypeDescriptor internalTypeDescriptorField;

			public InternalViewManager(BcfViewManager viewManager, bool useTables)
			{
				this.viewManagerField = viewManager;
				this.internalTypeDescriptorField = new InternalViewManagerItemTypeDescriptor(this, useTables);
				this.InnerList.Add(this.InternalTypeDescriptor);
			}

			public void AddBindingSourceProperty(BcfBindingSource bindingSource)
			{
				this.InternalTypeDescriptor.Add(new BcfBindingSourcePropertyDescriptor(bindingSource));
			}

			public void RemoveBindingSourceProperty(BcfBindingSource bindingSource)
			{
				// First throws InvalidOperationException when no descriptor belongs to the given
				// binding source.
				this.InternalTypeDescriptor.Remove(this.InternalTypeDescriptor.GetProperties().Cast<BcfBindingSourcePropertyDescriptor>().First(pd => pd.BindingSource == bindingSource));
			}
			
			public BcfViewManager ViewManager
			{
				get
				{
					return this.viewManagerField;
				}
			}

			int IList.Add(object value)
			{
				throw ExceptionBuilder.NotSupported();
			}

			bool IList.Contains(object value)
			{
				return value == this.InternalTypeDescriptor;
			}

			void IList.Clear()
			{
				throw ExceptionBuilder.NotSupported();
			}

			int IList.IndexOf(object value)
			{
				if (value != this.InternalTypeDescriptor)
				{
					return -1;
				}

				return 0;
			}

			void IList.Insert(int index, object value)
			{
				throw ExceptionBuilder.NotSupported();
			}

			void IList.Remove(object value)
			{
				throw ExceptionBuilder.NotSupported();
			}

			void IList.RemoveAt(int index)
			{
				throw ExceptionBuilder.NotSupported();
			}

			object IList.this[int index]
			{
				get
				{
					return this.InnerList[index];
				}

				set
				{
					throw ExceptionBuilder.NotSupported();
				}
			}

			bool IList.IsReadOnly
			{
				get
				{
					return true;
				}
			}

			bool IList.IsFixedSize
			{
				get
				{
					return true;
				}
			}

			internal InternalViewManagerItemTypeDescriptor InternalTypeDescriptor
			{
				get
				{
					return this.internalTypeDescriptorField;
				}
			}

			/// <summary>
			/// The last accessor decides the name. With no accessors the result is
			/// "BcfViewManager"; a table view descriptor gives its table name, and any other
			/// accessor gives its own Name.
			/// </summary>
			public virtual string GetListName(PropertyDescriptor[] listAccessors)
			{
				if (listAccessors == null || listAccessors.Length == 0)
				{
					return typeof(BcfViewManager).Name;
				}

				PropertyDescriptor pd = listAccessors[listAccessors.Length - 1];
				var tableViewPropertyDescriptor = pd as BcfTableViewPropertyDescriptor;
				if (tableViewPropertyDescriptor != null)
				{
					return tableViewPropertyDescriptor.TableView.Table.Name;
				}

				return pd.Name;
			}

			/// <summary>
			/// Only the last accessor matters, so a path such as a customers view followed by a
			/// child orders descriptor resolves to the child table's row-view properties.
			/// Unrecognised descriptors give an empty collection.
			/// </summary>
			public virtual PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
			{
				if (listAccessors == null || listAccessors.Length == 0)
				{
					return this.InternalTypeDescriptor.GetProperties();
				}

				PropertyDescriptor pd = listAccessors[listAccessors.Length - 1];
				var tableViewPropertyDescriptor = pd as BcfTableViewPropertyDescriptor;
				if (tableViewPropertyDescriptor != null)
				{
					return this.viewManagerField.GetRowViewProperties(tableViewPropertyDescriptor.TableView.Table);
				}

				var childPropertyDescriptor = pd as BcfChildViewPropertyDescriptor;
				if (childPropertyDescriptor != null)
				{
					return this.viewManagerField.GetRowViewProperties(childPropertyDescriptor.Relation.ChildTable);
				}

				return PropertyDescriptorCollection.Empty;
			}
		}

		/// <summary>
		/// Built with useTables false, so its item lists only binding sources added through
		/// AddBindingSourceProperty and resolves a single accessor level.
		/// </summary>
		internal class InternalNavigableViewManager : InternalViewManager
		{
			public InternalNavigableViewManager(BcfViewManager viewManager)
				: base(viewManager, false)
			{
			}

			public override string GetListName(PropertyDescriptor[] listAccessors)
			{
				if (listAccessors == null || listAccessors.Length == 0)
				{
					return typeof(BcfViewManager).Name;
				}

				// Paths deeper than one accessor get an empty name.
				if (listAccessors.Length > 1)
				{
					return string.Empty;
				}

				PropertyDescriptor pd = listAccessors[0];
				var bcfBindingSourcePropertyDescriptor = pd as BcfBindingSourcePropertyDescriptor;
				if (bcfBindingSourcePropertyDescriptor != null)
				{
					return bcfBindingSourcePropertyDescriptor.BindingSource.Name;
				}

				return pd.Name;
			}

			public override PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
			{
				if (listAccessors == null || listAccessors.Length == 0)
				{
					return this.InternalTypeDescriptor.GetProperties();
				}

				if (listAccessors.Length > 1)
				{
					return PropertyDescriptorCollection.Empty;
				}

				PropertyDescriptor pd = listAccessors[0];
				var bcfBindingSourcePropertyDescriptor = pd as BcfBindingSourcePropertyDescriptor;
				if (bcfBindingSourcePropertyDescriptor != null)
				{
					// Properties come from the binding source's own list rather than from this
					// manager's per-table cache.
					return bcfBindingSourcePropertyDescriptor.BindingSource.List.GetRowViewProperties();
				}

				return PropertyDescriptorCollection.Empty;
			}
		}

		/// <summary>
		/// Raises IgnoreRecurrentDataChange with EventArgs.Empty on the current thread, copying the
		/// handler first so a concurrent unsubscribe cannot null it mid-check.
		/// </summary>
		protected internal virtual void OnIgnoreRecurrentDataChange()
		{
			EventHandler handler = this.ignoreRecurrentDataChange;
			if (handler != null)
			{
				handler.Invoke(this, EventArgs.Empty);
			}
		}

		private EventHandler ignoreRecurrentDataChange;

		public event EventHandler IgnoreRecurrentDataChange
		{
			add
			{
				EventHandler original = this.ignoreRecurrentDataChange;
				EventHandler adding;
				do
				{
					adding = original;
					var combined = (EventHandler)Delegate.Combine(adding, value);
					original = Interlocked.CompareExchange(ref this.ignoreRecurrentDataChange, combined, adding);
				}
				while (original != adding);
			}

			remove
			{
				EventHandler original = this.ignoreRecurrentDataChange;
				EventHandler removing;
				do
				{
					removing = original;
					var combined = (EventHandler)Delegate.Remove(removing, value);
					original = Interlocked.CompareExchange(ref this.ignoreRecurrentDataChange, combined, removing);
				}
				while (original != removing);
			}
		}
	}
}
