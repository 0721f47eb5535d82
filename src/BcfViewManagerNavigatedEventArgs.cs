/*
 * Event arguments that carry one BcfViewManagerNavigation kind, fixed at construction and read
 * through Kind.
 */
using System;

namespace MelbeBex.ViewModel.Forms
{
    public class BcfViewManagerNavigatedEventArgs : EventArgs
    {
        private readonly BcfViewManagerNavigation kindField;

        internal BcfViewManagerNavigatedEventArgs(BcfViewManagerNavigation kind)
        {
            kindField = kind;
        }

        public BcfViewManagerNavigation Kind { get { return kindField; } }
    }
}
