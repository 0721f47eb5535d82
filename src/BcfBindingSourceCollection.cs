/*
 * Read-only collection of binding sources that answers and runs restores across all of them and
 * gathers their navigation states in one array.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
    [SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
    public sealed class BcfBindingSourceCollection : BcfReadOnlyModelObjectCollection<BcfBindingSource>
    {
        internal BcfBindingSourceCollection(BcfModelObjectCollection<BcfBindingSource> innerCollection)
            : base(innerCollection)
        {
        }

        internal bool RequiresRestore()
        {
            return this.Any(manager => manager.RequiresRestore());
        }

        /// <summary>
        /// Restores in ascending order of name length; OrderBy is stable, so names of equal length
        /// keep their collection order. ToList takes a snapshot before any restore runs.
        /// </summary>
        internal void Restore()
        {
            this.OrderBy(tvm => tvm.Name.Length).ToList().ForEach(tvm => tvm.Restore());
        }

        internal BcfNavigationState[] GetNavigationState()
        {
            return this.Select(tvm => tvm.GetNavigationState()).ToArray();
        }
    }
}
