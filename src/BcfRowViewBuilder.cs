/*
 * Carries the inputs a BcfRowView constructor copies: the wrapped row, its default table view,
 * virtual property values and the fake flag. The constructor is internal, so builders are created
 * inside this assembly, and every property is read-only.
 */
namespace MelbeBex.ViewModel.Forms
{
    using System.Collections.Generic;
    using MelbeBex.BusinessModel;

    public sealed class BcfRowViewBuilder
    {
        private readonly BcfTableViewBase defaultTableViewField;
        /// <summary>
        /// BcfRowView reads this only when the row is null; a null dictionary is then replaced with
        /// an empty one.
        /// </summary>
        private readonly Dictionary<string, object> virtualPropertiesField;
        private readonly bool isFakeRowViewField;
        /// <summary>
        /// A null row makes the built view virtual, which turns off deletion, parent lookup and
        /// validation.
        /// </summary>
        private readonly BcfRow rowField;

        internal BcfRowViewBuilder(BcfRow row, BcfTableViewBase defaultTableView, Dictionary<string, object> virtualProperties, bool isFakeRowView)
        {
            this.rowField = row;
            this.defaultTableViewField = defaultTableView;
            this.virtualPropertiesField = virtualProperties;
            this.isFakeRowViewField = isFakeRowView;
        }

        public BcfTableViewBase DefaultTableView
        {
            get { return this.defaultTableViewField; }
        }

        public BcfRow Row
        {
            get { return this.rowField; }
        }

        public Dictionary<string, object> VirtualProperties
        {
            get { return this.virtualPropertiesField; }
        }

        public bool IsFakeRowView
        {
            get { return this.isFakeRowViewField; }
        }
    }
}
