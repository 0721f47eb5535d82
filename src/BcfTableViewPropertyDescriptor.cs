/*
 * Exposes one table view as a read-only, browsable property whose name is the view's table name.
 * GetValue returns the wrapped view whatever component is passed, and setting or resetting has no
 * effect.
 */
using System;
using System.ComponentModel;

namespace MelbeBex.ViewModel.Forms
{
    public sealed class BcfTableViewPropertyDescriptor : PropertyDescriptor
    {
        private readonly BcfTableViewBase tableViewField;

        internal BcfTableViewPropertyDescriptor(BcfTableViewBase tableView)
            : base(tableView.Table.Name, new Attribute[] { new BrowsableAttribute(true), })
        {
            tableViewField = tableView;
        }

        public BcfTableViewBase TableView { get { return tableViewField; } }

        public override Type ComponentType
        {
            get { return typeof(BcfViewManager); }
        }

        public override bool IsReadOnly
        {
            get { return true; }
        }

        public override Type PropertyType
        {
            // Reports the runtime type of the wrapped view, so a binding sees the derived view
            // class rather than BcfTableViewBase.
            get { return tableViewField.GetType(); }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            return TableView;
        }

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component, object value)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
