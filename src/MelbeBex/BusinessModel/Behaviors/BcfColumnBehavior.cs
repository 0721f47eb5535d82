using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeBex.BusinessModel.Behaviors
{
    /// <summary>
    /// A behaviour item of a column setup.
    /// </summary>
    public abstract class BcfColumnBehaviorItemBase
    {
    }

    /// <summary>
    /// The type of the column's values; a column without one holds objects.
    /// </summary>
    public class BcfColumnType : BcfColumnBehaviorItemBase
    {
        private readonly Type dataTypeField;

        public BcfColumnType(Type dataType)
        {
            this.dataTypeField = dataType;
        }

        public Type DataType
        {
            get { return this.dataTypeField; }
        }
    }

    /// <summary>
    /// Lets a column's value be set once the row exists. A column without a setter can't be set.
    /// </summary>
    public class BcfColumnValueSetter : BcfColumnBehaviorItemBase
    {
        private bool canSetField = true;

        public bool CanSet
        {
            get { return this.canSetField; }
            set { this.canSetField = value; }
        }
    }

    /// <summary>
    /// A rule that every value of the column must meet.
    /// </summary>
    public abstract class BcfColumnConstraintBase : BcfColumnBehaviorItemBase
    {
        internal abstract bool Accepts(object value);
    }

    /// <summary>
    /// A value must be null or a <typeparamref name="T"/>.
    /// </summary>
    public class BcfColumnTypeConstraint<T> : BcfColumnConstraintBase
    {
        internal override bool Accepts(object value)
        {
            return value == null || value is T;
        }
    }

    public class BcfColumnNotNullConstraint : BcfColumnConstraintBase
    {
        internal override bool Accepts(object value)
        {
            return value != null;
        }
    }

    public abstract class BcfColumnDefaultValueSourceBase : BcfColumnBehaviorItemBase
    {
        internal abstract object GetDefaultValue();
    }

    /// <summary>
    /// The value a new row starts with; default(T) when no value is given.
    /// </summary>
    public class BcfColumnDefaultValueSource<T> : BcfColumnDefaultValueSourceBase
    {
        public T Value { get; set; }

        internal override object GetDefaultValue()
        {
            return this.Value;
        }
    }

    /// <summary>
    /// The behaviour items a column was built with.
    /// </summary>
    public sealed class BcfColumnBehavior
    {
        private readonly Type dataTypeField;
        private readonly Type propertyTypeField;
        private readonly BcfColumnValueSetter setterField;
        private readonly BcfColumnConstraintBase[] constraintsField;
        private readonly BcfColumnDefaultValueSourceBase defaultValueSourceField;

        internal BcfColumnBehavior(IEnumerable<BcfColumnBehaviorItemBase> items)
        {
            var columnType = items.OfType<BcfColumnType>().FirstOrDefault();
            this.dataTypeField = columnType != null ? columnType.DataType : typeof(object);
            this.constraintsField = items.OfType<BcfColumnConstraintBase>().ToArray();
            // A value type column that may hold null exposes the nullable form of its type.
            this.propertyTypeField = this.dataTypeField.IsValueType && Nullable.GetUnderlyingType(this.dataTypeField) == null && !this.constraintsField.OfType<BcfColumnNotNullConstraint>().Any()
                ? typeof(Nullable<>).MakeGenericType(this.dataTypeField)
                : this.dataTypeField;
            this.setterField = items.OfType<BcfColumnValueSetter>().FirstOrDefault() ?? new BcfColumnValueSetter { CanSet = false };
            this.defaultValueSourceField = items.OfType<BcfColumnDefaultValueSourceBase>().FirstOrDefault();
        }

        public Type DataType
        {
            get { return this.dataTypeField; }
        }

        public Type PropertyType
        {
            get { return this.propertyTypeField; }
        }

        public BcfColumnValueSetter Setter
        {
            get { return this.setterField; }
        }

        internal object DefaultValue
        {
            get { return this.defaultValueSourceField != null ? this.defaultValueSourceField.GetDefaultValue() : null; }
        }

        internal void CheckValue(BcfColumn column, object value)
        {
            if (this.constraintsField.Any(constraint => !constraint.Accepts(value)))
            {
                throw BcfExceptionBuilder.ValueRefused(column, value);
            }
        }
    }
}
