using System;
using System.ComponentModel;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// PropertyDescriptor for a BcfRowView's HostObject's BcfRelation.
    /// Wraps BcfRelation into a PropertyDescriptor and returns the
    /// BcfChildView for the BcfRowView.
    /// </summary>
    public sealed class BcfChildViewPropertyDescriptor : PropertyDescriptor
    {
        private readonly BcfRelation relationField;
        private readonly Func<BcfRelation, Type> childViewTypeField;

        internal BcfChildViewPropertyDescriptor(BcfRelation relation,
                                                 Func<BcfRelation, Type> childViewType)
            : base(relation.Name, new Attribute[] { })
        {
            if (childViewType == null)
                throw new ArgumentNullException("childViewType");
            relationField = relation;
            childViewTypeField = childViewType;
        }

        /// <summary>
        /// Accesses the BcfRelation object underlying the
        /// BcfChildViewPropertyDescriptor.
        /// </summary>
        public BcfRelation Relation { get { return relationField; } }

        /// <summary>
        /// Retrieves a <see cref="Type">System.Type</see> of the BcfRowView.
        /// </summary>
        public override Type ComponentType
        {
            get { return typeof (BcfRowView); }
        }

        /// <summary>
        /// Retrieves the read-only state of the BcfChildViewPropertyDescriptor.
        /// </summary>
        public override bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Retrieves a Type of the BcfRowView's HostObject's BcfRelation.
        /// </summary>
        public override Type PropertyType
        {
            // The child view type is decided per relation by the supplied function, on every call.
            get { return childViewTypeField(Relation); }
        }

        /// <summary>
        /// Does nothing at all for BcfChildViewPropertyDescriptors.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Returns the BcfRelation's BcfChildView for the BcfRowView.
        /// If the BcfRowView is virtual this can point to a virtual
        /// BcfChildView of the BcfChildViews's Source (which can in turn
        /// also be virtual).
        /// </summary>
        public override object GetValue(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            var bcfRowView = ((BcfRowView)component);

            //
            // At first glance, the following may seem to be non-recurrent, but
            // there are many recurrent cases to worry about.
            //
            // One recurrence is that the rowView may be virtual and its virtual
            // source may be either a virtual rowview or one backed by data
            // (a real rowview).
            //
            // Another case is that the virtual rowview was initialized with an
            // InitialValuesRowView that may as well have been a virtual rowview,
            // i.e. there may be more than one level of indirections
            // for the source/host virtual/real object combinations.
            //
            if (bcfRowView.IsVirtual())
            {
                // Fake row views have no data of their own, so they share the manager's default
                // view of the child table.
                if (bcfRowView.IsFakeRowView())
                {
                    //
                    // We're messing with a vessel only alive inside vector helper.
                    // It's not backed by real data, nor a prototype for real data,
                    // just an envelope to be puporsed otherwiese.
                    //

                    return bcfRowView.GetTableView().ViewManager.DefaultViews[relationField.ChildTable.Name];
                }

                object childView = bcfRowView.GetVirtualPropertyValue(relationField.Name);
                // A virtual row without related data gets an empty view rather than null, so bound
                // grids still get a list.
                if (childView.IsNullOrDbNull())
                {
                    //
                    // The virtual rowview doesn't know about its related data.
                    // We therefore return an empty tableview.
                    //
                    return bcfRowView.GetTableView().ViewManager.GetDefaultEmptyView(relationField.ChildTable.Name);
                }

                return childView;
            }

            //
            // The normal, sane case of revealing real data from actual child
            // rows.
            //
            return bcfRowView.GetChildView(relationField.Name);
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public override void ResetValue(object component)
        {
        }

        /// <summary>
        /// Does nothing at all.
        /// </summary>
        public override void SetValue(object component, object value)
        {
        }

        /// <summary>
        /// Does nothing at all.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
