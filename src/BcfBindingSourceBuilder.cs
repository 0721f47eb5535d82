/*
 * Carries the view manager, data member, navigation row and optional parent that
 * BcfBindingSource's constructor reads. DataMember names a table when there is no parent and a
 * relation when there is one.
 */
using System.Diagnostics.CodeAnalysis;
using MelbeBex.ViewModel.Forms.Navigation;

namespace MelbeBex.ViewModel.Forms
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public sealed class BcfBindingSourceBuilder
    {
        private readonly BcfHierarchicalViewManager viewManagerField;
        private readonly string dataMemberField;
        private readonly BcfNavigationRow bcfNavigationRowField;
        private readonly BcfBindingSource parentBindingSourceField;

        internal BcfBindingSourceBuilder(BcfHierarchicalViewManager viewManager, string dataMember, BcfNavigationRow bcfNavigationRow, BcfBindingSource parentBindingSource)
        {
            this.viewManagerField = viewManager;
            this.dataMemberField = dataMember;
            this.bcfNavigationRowField = bcfNavigationRow;
            this.parentBindingSourceField = parentBindingSource;
        }

        internal BcfNavigationRow BcfNavigationRow
        {
            get
            {
                return this.bcfNavigationRowField;
            }
        }

        public BcfHierarchicalViewManager ViewManager
        {
            get
            {
                return this.viewManagerField;
            }
        }

        public string DataMember
        {
            get
            {
                return this.dataMemberField;
            }
        }

        public BcfBindingSource ParentBindingSource
        {
            get
            {
                return this.parentBindingSourceField;
            }
        }
    }
}
