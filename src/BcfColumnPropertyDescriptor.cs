using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// Describes the property represented by <see cref="BcfColumn"/> to be used by the framework.
    /// This default implementation works for any data-bound framework though WinForms.
    /// </summary>
   public sealed class BcfColumnPropertyDescriptor : PropertyDescriptor
    {
        private readonly BcfColumn columnField;
        private readonly Type propertyTypeField;

        //
        // Remember the latest values set by Get or Set calls to this class.
        // Note that we set them but never clear them!
        //
        public static string LastGetMember;
        public static string LastSetMember;

        internal BcfColumnPropertyDescriptor(BcfColumn column)
            : base(column.Name, new Attribute[] { })
        {

            columnField = column;
            // List-typed columns are exposed as object so binding does not treat the value as a
            // nested list.
            propertyTypeField = columnField.Behavior.DataType.GetInterfaces().Any(i => i == (typeof(System.Collections.IList)))
                                ? typeof(object)
                                : columnField.Behavior.DataType;
        }

        public BcfColumn Column { get { return columnField; } }

        public override Type ComponentType
        {
            get { return typeof(BcfRowView); }
        }

        public override bool IsReadOnly
        {
            get { return !(columnField.Behavior.Setter.CanSet); }
        }

        public override Type PropertyType
        {
            get { return propertyTypeField; }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            LastGetMember = Name;
            var rowView = ((BcfRowView)component);
            object value;

            // Virtual rows hold values by property name, not by column index.
            if (rowView.IsVirtual())
            {
                //
                // Virtual BcfRowViews do not have "Real" cel data backing them
                // but retrieve values from other sources.
                // We are therefore not supposed to use Column, but rather
                // use the value set at Name.
                //
                value = rowView.GetVirtualPropertyValue(Name);
                // A missing virtual value gets a default instance of the data type when the
                // exposed property type differs from it.
                if (value.IsNullOrDbNull() && Column.Behavior.PropertyType != Column.Behavior.DataType)
                {
                    value = Activator.CreateInstance(Column.Behavior.DataType);
                }
            }
            else
            {
                value = GetValueOfRow(rowView);
            }

            // Null is returned as DBNull, the empty value data binding expects.
            return value.ToDbNull();
        }

        private object GetValueOfRow(BcfRowView rowView)
        {
            return rowView.GetRow()[Column.Index].Value;
        }

        public override void ResetValue(object component)
        {
            // intentionally left blank
        }

        public override void SetValue(object component, object value)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            LastSetMember = Name;
            var rowView = ((BcfRowView)component);
            var viewManager = rowView.GetTableView().ViewManager;
            // Writes arriving while the view manager is disposing are dropped.
            if (viewManager.Disposing)
                return;

            // DBNull from the control becomes null, and null skips type conversion; otherwise the
            // value is converted using the current culture and may throw when it does not fit the
            // column type.
            var convertedValue = value.ToNull();
            if (convertedValue != null)
            {
                convertedValue = Convert.ChangeType(convertedValue, Column.Behavior.DataType, CultureInfo.CurrentCulture);
            }

            if (rowView.IsVirtual())
            {
                //
                // Virtual BcfRowViews do not have "Real" cel data backing them
                // but retrieve values from other sources.
                // We are therefore not supposed to use Column, but rather
                // use the value set to Name.
                //
                rowView.SetVirtualPropertyValue(Name, convertedValue);
            }
            else
            {
                var row = rowView.GetRow();
                // An unchanged value is not written, so no change notification or undo step is
                // raised.
                if (row[Column.Index].ConvertedValueEquals(convertedValue))
                    return;

                // While the dataset is locked the write is dropped and the view manager is told to
                // ignore the echoing change.
                if (viewManager.DataSet.Locked)
                {
                    #region Undo GUI issue
                    // Happens upon Cell content deletion.
                    // Overtypes BcfView.
                    viewManager.OnIgnoreRecurrentDataChange();
                    return;
                    #endregion
                }

                row[Column.Index].Value = convertedValue;
            }
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
