/*
 * Lists the two navigation modes of the view manager: normal and restore.
 */
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;

namespace MelbeBex.ViewModel.Forms
{
    public enum BcfViewManagerNavigation
    {
        Normal,
        Restore,
    }
}
