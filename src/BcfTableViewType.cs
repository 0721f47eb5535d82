/*
 * Lists the kinds of table view a view can be.
 */
namespace MelbeBex.ViewModel.Forms
{
    public enum BcfTableViewType
    {
        DefaultView,
        ChildView,
        CustomView,
    }
}
