/*
 * Exposes a binding source's list as a read-only property named after the binding source. The
 * property type is the list's own type and the component type is its row view type. GetValue
 * returns that same list for any component, while reset, set and serialization do nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace MelbeBex.ViewModel.Forms
{
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public sealed class BcfBindingSourcePropertyDescriptor : PropertyDescriptor
    {
        private readonly BcfBindingSource bindingSourceField;

        internal BcfBindingSourcePropertyDescriptor(BcfBindingSource bindingSource)
            : base(bindingSource.Name, new Attribute[] { })
        {
            this.bindingSourceField = bindingSource;
        }

        public override Type ComponentType
        {
            get
            {
                return this.BindingSource.List.GetRowViewType();
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return this.BindingSource.List.GetType();
            }
        }

        public BcfBindingSource BindingSource
        {
            get
            {
                return this.bindingSourceField;
            }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            return this.BindingSource.List;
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
