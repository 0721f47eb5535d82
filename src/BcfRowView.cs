namespace MelbeBex.ViewModel.Forms
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using MelbeBex.BusinessModel;

    /// <summary>
    /// Wraps a <see cref="BcfRow"/>.
    /// </summary>
    public class BcfRowView : ICustomTypeDescriptor
    {
        private readonly BcfModelObjectCollection<BcfTableViewBase> childViewsField;
        private readonly BcfTableViewBase tableViewField;
        private readonly BcfRow rowField;
        private HashSet<string> valueChangedPropertyNamesField;
        private HashSet<string> validationChangedPropertyNamesField;
        private bool willRaiseItemChangedField;
        private readonly Dictionary<string, object> virtualPropertiesField;
        private readonly bool isFakeRowViewField;
        private bool isAliveField;
        private bool PendingChangeTaskAdded;

        public event EventHandler ItemChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>Initializes a new instance of the <see cref="BcfRowView" /> class.</summary>
        /// <param name="builder">The builder.</param>
        /// <exception cref="ArgumentNullException"><paramref name="builder" /> is <see langword="null" />.</exception>
        public BcfRowView(BcfRowViewBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }

            this.rowField = builder.Row;
            this.isFakeRowViewField = builder.IsFakeRowView;
            // Virtual property storage exists only for a view without a row. Virtual property
            // values rely on this dictionary.
            if (builder.Row == null)
            {
                this.virtualPropertiesField = builder.VirtualProperties ?? (new Dictionary<string, object>());
            }

            // WireUp touches only the row and the alive flag, so it can run before the table view
            // is assigned.
            this.WireUp();
            this.tableViewField = builder.DefaultTableView;

            this.childViewsField = new BcfModelObjectCollection<BcfTableViewBase>();
        }

        /// <summary>Determines if row view is a fake.</summary>
        /// <returns><see langword="true" /> if row view is a fake; <see langword="false" /> otherwise.</returns>
        public bool IsFakeRowView()
        {
            return this.isFakeRowViewField;
        }

        /// <summary>Determines if row view is alive.</summary>
        /// <returns><see langword="true" /> if row view is alive; <see langword="false" /> otherwise.</returns>
        public bool IsAlive()
        {
            return this.isAliveField;
        }

        /// <summary>
        /// Returns the properties for the row view.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.ComponentModel.PropertyDescriptorCollection" />
        /// with the properties that are exposed for this component.
        /// </returns>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            // Descriptors are supplied per table by the view manager, so every row view of a table
            // exposes the same columns.
            return this.tableViewField.ViewManager.GetRowViewProperties(this.GetTableView().Table);
        }

        /// <summary>
        /// Returns the properties for the row view.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.ComponentModel.PropertyDescriptorCollection" />
        /// with the properties that are exposed for this component.
        /// </returns>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            // Attribute filters are ignored. Binding always sees the full property set.
            return ((ICustomTypeDescriptor)this).GetProperties();
        }

        /// <summary>
        /// Returns an object that contains the property described by the specified
        /// property descriptor.
        /// </summary>
        /// <param name="pd">The property descriptor.</param>
        /// <returns>
        /// An <see cref="T:System.Object" /> that represents the owner of the specified
        /// property.
        /// </returns>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            // Descriptors get this view as their component, so GetValue and SetValue go through
            // the view and not the row.
            return this;
        }

        private BcfTableViewBase InitializeChildView(string relationName, bool initialize)
        {
            var newView = this.tableViewField.ViewManager.CreateView(this, this.tableViewField.Table.ParentRelations[relationName], initialize);
            this.childViewsField.Add(newView);
            return newView;
        }

        /// <summary>
        /// Only a view over a real row listens to cell changes. A virtual row view still counts as
        /// alive.
        /// </summary>
        private void WireUp()
        {
            if (this.rowField != null)
            {
                this.rowField.CellChanged += this.RowCellChanged;
            }
            this.isAliveField = true;
        }

        /// <summary>
        /// Detaching from CellChanged stops the row from reaching this view after it is discarded.
        /// Child views are unwired before the subclass Cleanup hook runs.
        /// </summary>
        internal void UnWire()
        {
            if (this.rowField != null)
            {
                this.rowField.CellChanged -= this.RowCellChanged;
            }
            this.isAliveField = false;
            this.CleanupChildViews();
            this.Cleanup();
        }

        /// <summary>
        /// Hook for subclasses. It runs after the row handler is detached and the child views are
        /// unwired.
        /// </summary>
        protected virtual void Cleanup()
        {
        }

        /// <summary>
        /// Child views stay in the collection after unwiring. Only their wiring is undone here.
        /// </summary>
        private void CleanupChildViews()
        {
            foreach (var childView in this.childViewsField)
            {
                childView.UnWire();
            }
        }

        /// <summary>Returns the row view for the child table.</summary>
        /// <param name="relationName">Name of the relation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="relationName" /> is <see langword="null" />.</exception>
        /// <returns>The row view for the child table.</returns>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Part of public API.")]
        public BcfTableViewBase GetChildView(string relationName)
        {
            if (relationName == null)
            {
                throw new ArgumentNullException("relationName");
            }

            // Child views are cached by relation name, so repeated calls return the same view.
            // Every cached view is unwired together with this row view.
            if (this.childViewsField.Contains(relationName))
            {
                return this.childViewsField[relationName];
            }

            var manager = this.tableViewField.ViewManager;
            // While the manager is processing data set changes, the child view is created without
            // its items, and the item list is filled by a pending task. A caller can therefore get
            // a view whose list is still empty.
            if (manager.ProcessingDataSetChanges)
            {
                var childViewLocal = this.InitializeChildView(relationName, false);
                manager.AddPendingListCreateTask(childViewLocal.InitializeChildViewItems);
                return childViewLocal;
            }
            return this.InitializeChildView(relationName, true);
        }

        /// <summary>Gets the child view for the given relation.</summary>
        /// <param name="relation">The relation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="relation" /> is <see langword="null" />.</exception>
        /// <returns>The child view for the given relation.</returns>
        public BcfTableViewBase GetChildView(BcfRelation relation)
        {
            if (relation == null)
            {
                throw new ArgumentNullException("relation");
            }

            // The relation must start at this view's table, because the child view is looked up
            // and created by relation name only.
            if (relation.ParentTable != this.GetTableView().Table)
            {
                throw new ArgumentException("relations parent table does not equal views table");
            }

            return this.GetChildView(relation.Name);
        }

        /// <summary>Returns the parent row view.</summary>
        /// <param name="relationName">Name of the relation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="relationName" /> is <see langword="null" />.</exception>
        /// <returns>The parent item.</returns>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Part of public API.")]
        public BcfRowView GetParentRowView(string relationName)
        {
            if (relationName == null)
            {
                throw new ArgumentNullException("relationName");
            }

            // The name is looked up in the data set's relations. Child-table matching is checked
            // in the overload below.
            var lRelation = this.tableViewField.ViewManager.DataSet.Relations[relationName];
            return this.GetParentRowView(lRelation);
        }

        /// <summary>Gets the parent row view.</summary>
        /// <param name="relation">The relation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="relation" /> is <see langword="null" />.</exception>
        /// <returns>The parent row view.</returns>
        public BcfRowView GetParentRowView(BcfRelation relation)
        {
            if (relation == null)
            {
                throw new ArgumentNullException("relation");
            }

            if (relation.ChildTable != this.GetTableView().Table)
            {
                throw new ArgumentException("relations child table does not equal views table");
            }

            // A virtual row has no cells and so no parent. Callers must handle null here as well
            // as when the relation has no parent row.
            if (this.IsVirtual())
            {
                return null;
            }

            var manager = this.tableViewField.ViewManager;
            var row = this.GetRow().GetRelatedRowCell(relation).ParentRow;
            // The parent is resolved through the default view of the parent table, not through any
            // view this row belongs to.
            return row == null ? null : manager.DefaultViews[relation.ParentTable.Name].GetRowView(row);
        }

        /// <summary>Returns the row associated with this instance.</summary>
        /// <returns>The row associated with this instance.</returns>
        public BcfRow GetRow()
        {
            return this.rowField;
        }

        /// <summary>Gets the table associated with this row view.</summary>
        /// <returns>Table associated with this row view.</returns>
        public BcfTableViewBase GetTableView()
        {
            return this.tableViewField;
        }

        /// <summary>
        /// A value change raises PropertyChanged for the column. Every other change type is treated
        /// as a validation change and raises ErrorsChanged. ItemChanged follows in both cases.
        /// </summary>
        private void RowCellChanged(object sender, BcfCellChangedEventArgs e)
        {
            if (e.ChangeType == BcfCellChangeType.ValueChanged)
            {
                this.NotifyPropertyChanged(e.Cell.Column.Name);
            }
            else
            {
                this.NotifyErrorsChanged(e.Cell.Column.Name);
            }
            this.NotifyItemChanged();
        }

        /// <summary>
        /// Runs as the single pending task queued by EnsurePendingChangeTaskAdded. The flag is
        /// cleared first, so a later deferred change can queue a new task even if this run throws.
        /// </summary>
        private void PublishChangeEvents()
        {
            this.PendingChangeTaskAdded = false;
            // Publishing is only valid once deferral is off. Handlers then get their notifications
            // at once, so they cannot add to the sets being iterated below.
            if (this.GetTableView().ViewManager.DeferPropertyChanged)
            {
                throw new InvalidOperationException("ViewManager.DeferPropertyChanged is true");
            }
            // Property changes go out first, then error changes, then at most one ItemChanged.
            // Each set collapses duplicates, so a column edited three times is reported once.
            if (this.valueChangedPropertyNamesField != null)
            {
                foreach (var property in this.valueChangedPropertyNamesField)
                {
                    this.NotifyPropertyChanged(property);
                }
                this.valueChangedPropertyNamesField.Clear();
            }
            if (this.validationChangedPropertyNamesField != null)
            {
                foreach (var property in this.validationChangedPropertyNamesField)
                {
                    this.NotifyErrorsChanged(property);
                }
                this.validationChangedPropertyNamesField.Clear();
            }
            if (this.willRaiseItemChangedField)
            {
                this.NotifyItemChanged();
                this.willRaiseItemChangedField = false;
            }
        }

        /// <summary>Notifies <see cref="PropertyChanged" />.</summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            // With no subscriber nothing is queued, so the change is dropped and is not replayed
            // to a handler attached later.
            if (this.PropertyChanged != null)
            {
                // While deferred, names are collected and one publish task is queued per view.
                // Five changes to two columns give two PropertyChanged calls when the task runs.
                if (this.GetTableView().ViewManager.DeferPropertyChanged)
                {
                    if (this.valueChangedPropertyNamesField == null)
                    {
                        this.valueChangedPropertyNamesField = new HashSet<string>();
                    }
                    this.valueChangedPropertyNamesField.Add(propertyName);
                    EnsurePendingChangeTaskAdded();
                }
                else
                {
                    this.OnPropertyChanged(propertyName);
                }
            }
        }

        private void EnsurePendingChangeTaskAdded()
        {
            // The flag keeps this view to one queued publish task at a time, however many
            // properties change.
            if (!this.PendingChangeTaskAdded)
            {
                this.PendingChangeTaskAdded = true;
                this.GetTableView().ViewManager.AddPendingItemChangedTask(this.PublishChangeEvents);
            }
        }

        /// <summary>Raises the PropertyChanged event.</summary>
        /// <param name="propertyName">Property name.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var localHandler = this.PropertyChanged;
            if (localHandler != null)
            {
                localHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>Notifies <see cref="ErrorsChanged" />.</summary>
        public void NotifyErrorsChanged(string propertyName)
        {
            // Same deferral rule as NotifyPropertyChanged. Without an ErrorsChanged subscriber the
            // change is dropped.
            if (this.ErrorsChanged != null)
            {
                if (this.GetTableView().ViewManager.DeferPropertyChanged)
                {
                    if (this.validationChangedPropertyNamesField == null)
                    {
                        this.validationChangedPropertyNamesField = new HashSet<string>();
                    }
                    this.validationChangedPropertyNamesField.Add(propertyName);
                    EnsurePendingChangeTaskAdded();
                }
                else
                {
                    this.OnErrorsChanged(propertyName);
                }
            }
        }

        /// <summary>Raises the Errors Changed event.</summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnErrorsChanged(string propertyName)
        {
            var localHandler = this.ErrorsChanged;
            if (localHandler != null)
            {
                localHandler(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>Notifies <see cref="ItemChanged" />.</summary>
        public void NotifyItemChanged()
        {
            if (this.ItemChanged != null)
            {
                if (this.GetTableView().ViewManager.DeferPropertyChanged)
                {
                    // ItemChanged carries no name, so a deferred batch raises it once no matter
                    // how many changes came in.
                    if (!this.willRaiseItemChangedField)
                    {
                        this.willRaiseItemChangedField = true;
                        EnsurePendingChangeTaskAdded();
                    }
                }
                else
                {
                    this.OnItemChanged();
                }
            }
        }

        /// <summary>Raises the ItemChanged event.</summary>
        protected virtual void OnItemChanged()
        {
            var localHandler = this.ItemChanged;
            if (localHandler != null)
            {
                localHandler(this, EventArgs.Empty);
            }
        }

        /// <summary>Gets the errors for the specified column.</summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <exception cref="ArgumentNullException"><paramref name="propertyName" /> is <see langword="null" />.</exception>
        /// <returns>The errors for the specified column.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is how validation api is defined.")]
        public virtual IEnumerable GetErrors(string propertyName)
        {
            // Returns an empty sequence for a virtual row, a null or empty name, or a name that is
            // not a column. Binding can query any name without an exception.
            return this.IsVirtual() || string.IsNullOrEmpty(propertyName) || !this.rowField.GetTable().Columns.Contains(propertyName) ? Enumerable.Empty<string>() : this.GetValidationTags(propertyName).Select(OnFormatValidatorCellContent);
        }

        /// <summary>Gets the errors for the specified column.</summary>
        /// <param name="column">The column.</param>
        /// <exception cref="ArgumentNullException"><paramref name="column" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException"><paramref name="column" /> is invalid.</exception>
        /// <returns>The errors for the specified column.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is how validation api is defined.")]
        public virtual IEnumerable GetErrors(BcfColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            // A column from another table could share a name with a column here, so table identity
            // is checked before falling back to the name.
            if (column.Table != this.GetTableView().Table)
            {
                throw new ArgumentException("columns table does not equal views table");
            }
            return this.GetErrors(column.Name);
        }

        /// <summary>Gets the validation tags for the specified column.</summary>
        /// <param name="columnName">Name of the column.</param>
        /// <exception cref="ArgumentNullException"><paramref name="columnName" /> is <see langword="null" />.</exception>
        /// <returns>The validation tags for the specified column.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is how validation api is defined.")]
        public virtual IEnumerable<BcfValidatorCellContent> GetValidationTags(string columnName)
        {
            // Guards the row access. A virtual row has no row to ask, so it yields no tags.
            return this.IsVirtual() || string.IsNullOrEmpty(columnName) || !this.rowField.GetTable().Columns.Contains(columnName) ? Enumerable.Empty<BcfValidatorCellContent>() : this.rowField.GetValidationTags(columnName);
        }

        /// <summary>Gets the validation tags for the specified column.</summary>
        /// <param name="column">The column.</param>
        /// <exception cref="ArgumentNullException"><paramref name="column" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException"><paramref name="column" /> is invalid.</exception>
        /// <returns>The validation tags for the specified column.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is how validation api is defined.")]
        public virtual IEnumerable<BcfValidatorCellContent> GetValidationTags(BcfColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            if (column.Table != this.GetTableView().Table)
            {
                throw new ArgumentException("columns table does not equal views table");
            }
            return this.GetValidationTags(column.Name);
        }

        /// <summary>Gets a value indicating whether the object has validation errors.</summary>
        /// <returns><see langword="true" /> if the object currently has validation errors; otherwise, <see langword="false" />.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Part of public API.")]
        public virtual bool GetHasErrors()
        {
            // Looks at every column of the row, not at a single column.
            return !this.IsVirtual() && this.rowField.GetValidationTags().Any();
        }

        /// <summary>Returns the validation errors for the specified column as a single string.</summary>
        /// <param name="columnName">The column name.</param>
        /// <exception cref="ArgumentNullException"><paramref name="columnName" /> is <see langword="null" />.</exception>
        /// <returns>The validation errors for the specified column as a single string.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is how validation api is defined.")]
        public virtual string GetColumnError(string columnName)
        {
            // Messages are joined with Environment.NewLine. A column with two tags gives two
            // lines, and a column with none gives an empty string.
            return this.IsVirtual() || string.IsNullOrEmpty(columnName) || !this.rowField.GetTable().Columns.Contains(columnName) ? string.Empty : string.Join(Environment.NewLine, this.GetValidationTags(columnName).Select(OnFormatValidatorCellContent));
        }

        /// <summary>
        /// Lets GetErrors and GetColumnError reach the virtual formatter through a method group.
        /// </summary>
        private string OnFormatValidatorCellContent(BcfValidatorCellContent cellContent)
        {
            return FormatValidatorCellContent(cellContent);
        }

        /// <summary>Formats the validator cell content.</summary>
        /// <param name="cellContent">Content of the cell.</param>
        /// <exception cref="ArgumentNullException"><paramref name="cellContent" /> is <see langword="null" />.</exception>
        /// <returns>Formatted validator cell content.</returns>
        protected virtual string FormatValidatorCellContent(BcfValidatorCellContent cellContent)
        {
            if (cellContent == null)
            {
                throw new ArgumentNullException("cellContent");
            }
            // Without parameters the format string is returned as is, so braces in it are not read
            // as placeholders. With parameters the current culture applies, e.g. "{0} is required"
            // with "Name" gives "Name is required".
            return cellContent.Message.FormatParameters.Length == 0 ? cellContent.Message.FormatString : string.Format(CultureInfo.CurrentCulture, cellContent.Message.FormatString, cellContent.Message.FormatParameters);
        }

        /// <summary>
        /// Returns the attributes for this instance of a component.
        /// </summary>
        /// <returns>
        /// An empty <see cref="T:System.ComponentModel.AttributeCollection" />.
        /// </returns>
        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        /// <summary>
        /// Returns the class name of this instance of a component.
        /// </summary>
        /// <returns>
        /// The class name of the component instance. If the class name of the component instance has not been specified, this method returns null.
        /// </returns>
        string ICustomTypeDescriptor.GetClassName()
        {
            return null;
        }

        /// <summary>
        /// Returns the name of this instance of a component.
        /// </summary>
        /// <returns>
        /// The name of the component instance. If the name of the component instance has not been specified, this method returns null.
        /// </returns>
        string ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        /// <summary>
        /// Returns a type converter for this instance of a component.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.ComponentModel.TypeConverter" /> that is the converter
        /// for this object, or null if there is no
        /// <see cref="T:System.ComponentModel.TypeConverter" /> for this object.
        /// </returns>
        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return new TypeConverter();
        }

        /// <summary>
        /// Returns the default event for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.ComponentModel.EventDescriptor" /> that represents the default event for this object, or null if this object does
        /// not have events.
        /// </returns>
        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        /// <summary>
        /// Returns the default property for this instance of a component.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.ComponentModel.PropertyDescriptor" /> that represents the default property for this object, or null if this object
        /// does not have properties.
        /// </returns>
        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        /// <summary>
        /// Returns an editor of the specified type for this instance of a component.
        /// </summary>
        /// <param name="editorBaseType">
        /// A <see cref="T:System.Type" /> that represents the editor for this object.
        /// </param>
        /// <returns>
        /// An <see cref="T:System.Object" /> of the specified type that is the editor
        /// for this object, or null if the editor cannot be found.
        /// </returns>
        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        /// <summary>
        /// Returns the events for this instance of a component.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.ComponentModel.EventDescriptorCollection" />
        /// that represents the events for this component instance.
        /// </returns>
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return new EventDescriptorCollection(TypeDescriptor.GetEvents(typeof(BcfRowView), true).Cast<EventDescriptor>().ToArray());
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return ((ICustomTypeDescriptor)this).GetEvents();
        }

        private PropertyDescriptor GetPropertyDescriptor(string propertyName)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            // Search is case-sensitive. A name that is not exposed by GetProperties throws, so
            // SetValue and GetValue only accept bound columns.
            var descriptor = ((ICustomTypeDescriptor)this).GetProperties().Find(propertyName, false);
            if (descriptor == null)
            {
                throw ExceptionBuilder.PropertyNotFound(propertyName, this.GetType(), "Name");
            }

            return descriptor;
        }

        /// <summary>
        /// Returns a value indicating whether this instance represents a virtual row.
        /// </summary>
        /// <returns>A value indicating whether this instance represents a virtual row.</returns>
        public bool IsVirtual()
        {
            // A view without a row is virtual. Row-based lookups on it return empty results or
            // null instead of failing.
            return this.GetRow() == null;
        }

        /// <summary>
        /// Sets the value for the specified column.
        /// </summary>
        /// <param name="propertyName">The column name.</param>
        /// <param name="value">The value.</param>
        public virtual void SetValue(string propertyName, object value)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            // Goes through the descriptor, so a set here follows the same path as a set from a
            // bound control.
            this.GetPropertyDescriptor(propertyName).SetValue(this, value);
        }

        /// <summary>
        /// Sets the value for the specified column.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="value">The value.</param>
        public virtual void SetValue(BcfColumn column, object value)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            this.GetPropertyDescriptor(column.Name).SetValue(this, value);
        }

        /// <summary>
        /// Gets the value for the specified column.
        /// </summary>
        /// <param name="propertyName">The column name.</param>
        /// <returns>The value.</returns>
        public virtual object GetValue(string propertyName)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            return this.GetPropertyDescriptor(propertyName).GetValue(this);
        }

        /// <summary>
        /// Gets the value for the specified column.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <returns>The value.</returns>
        public virtual object GetValue(BcfColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }

            return this.GetPropertyDescriptor(column.Name).GetValue(this);
        }

        /// <summary>Sets the virtual property value.</summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="value">The value.</param>
        internal void SetVirtualPropertyValue(string propertyName, object value)
        {
            // Only meaningful for a view built without a row, where the dictionary exists. The
            // value is stored before change events are raised, so handlers read the new value.
            this.virtualPropertiesField[propertyName] = value;
            this.NotifyPropertyChanged(propertyName);
            this.NotifyItemChanged();
        }

        /// <summary>Gets the value for a virtual property.</summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The value for a virtual property.</returns>
        internal object GetVirtualPropertyValue(string propertyName)
        {
            object value;
            // A missing name yields null and not an exception.
            this.virtualPropertiesField.TryGetValue(propertyName, out value);
            return value;
        }

        /// <summary>Deletes this instance.</summary>
        /// <exception cref="InvalidOperationException">row view is virtual.</exception>
        /// <returns><see langword="true" /> if the row is in the deleted state afterwards; otherwise, <see langword="false" />.</returns>
        public bool Delete()
        {
            if (this.IsVirtual())
            {
                // A virtual row has nothing to delete in the model.
                throw ExceptionBuilder.CannotDeleteVirtualRow();
            }
            var rowLocal = this.GetRow();
            rowLocal.Delete();
            // Returns false when the row ends in any state other than Deleted after the call.
            return rowLocal.GetRowState() == BcfRowState.Deleted;
        }
    }
}
