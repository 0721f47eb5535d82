/*
 * Wraps another property descriptor for use on row views. For virtual row views, values are read
 * and written through the row view's virtual property store, and reset and serialization are
 * turned off. Other row views use the inner descriptor. Each get or set records the member name on
 * BcfColumnPropertyDescriptor. Values are converted to the reported PropertyType on the way in.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace MelbeBex.ViewModel.Forms
{
    public sealed class BcfCodedPropertyDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor innerPropertyDescriptorField;
        private readonly Type propertyTypeField;

        internal BcfCodedPropertyDescriptor(PropertyDescriptor innerPropertyDescriptor)
            : base(innerPropertyDescriptor)
        {
            this.innerPropertyDescriptorField = innerPropertyDescriptor;
            // Types implementing IList are reported as object, and Nullable<T> is reported as T;
            // for example, int? becomes int.
            this.propertyTypeField = innerPropertyDescriptor.PropertyType.GetInterfaces().Any(i => i == typeof(IList))
                                         ? typeof (object)
                                         : innerPropertyDescriptor.PropertyType;

            if (this.propertyTypeField.IsGenericType && this.propertyTypeField.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                this.propertyTypeField = this.propertyTypeField.GetGenericArguments()[0];
            }
        }

        public PropertyDescriptor InnerPropertyDescriptor
        {
            get
            {
                return this.innerPropertyDescriptorField;
            }
        }

        public override bool CanResetValue(object component)
        {
            var rowView = (BcfRowView)component;
            if (rowView.IsVirtual())
            {
                return false;
            }
            return this.InnerPropertyDescriptor.CanResetValue(component);
        }

        public override object GetValue(object component)
        {
            BcfColumnPropertyDescriptor.LastGetMember = this.Name;
            var rowView = ((BcfRowView)component);
            var v = rowView.IsVirtual()
                        ? rowView.GetVirtualPropertyValue(this.Name)
                        : this.InnerPropertyDescriptor.GetValue(component);
            // A null or DBNull read from a value-type property becomes Activator.CreateInstance of
            // that type, for example 0 for int, before ToDbNull is applied.
            if (this.InnerPropertyDescriptor.PropertyType.IsValueType && v.IsNullOrDbNull())
            {
                v = Activator.CreateInstance(this.InnerPropertyDescriptor.PropertyType);
            }
            return v.ToDbNull();
        }

        public override void ResetValue(object component)
        {
            var rowView = (BcfRowView)component;
            if (rowView.IsVirtual())
            {
                return;
            }
            this.InnerPropertyDescriptor.ResetValue(component);
        }

        public override void SetValue(object component, object value)
        {
            BcfColumnPropertyDescriptor.LastSetMember = this.Name;
            var valueElement = value.ToNull();
            if (valueElement != null)
            {
                // Non-null input is converted with the current culture to PropertyType; for an
                // int? property the string "12" becomes the int 12.
                valueElement = Convert.ChangeType(valueElement, this.PropertyType, System.Globalization.CultureInfo.CurrentCulture);
            }

            var rowView = (BcfRowView)component;
            if (rowView.IsVirtual())
            {
                rowView.SetVirtualPropertyValue(this.Name, valueElement);
                return;
            }

            // Writes to the inner descriptor are skipped when the value read back already equals
            // the incoming value.
            var oldValue = this.GetValue(component);
            if (oldValue.Equals(value))
            {
                return;
            }
            this.InnerPropertyDescriptor.SetValue(rowView, valueElement);
        }

        public override bool ShouldSerializeValue(object component)
        {
            var rowView = (BcfRowView)component;
            if (rowView.IsVirtual())
            {
                return false;
            }
            return this.InnerPropertyDescriptor.ShouldSerializeValue(component);
        }

        public override Type ComponentType
        {
            get
            {
                return this.InnerPropertyDescriptor.ComponentType;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return this.InnerPropertyDescriptor.IsReadOnly;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return this.propertyTypeField;
            }
        }
    }
}
