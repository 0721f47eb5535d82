using System;
using System.Collections.Generic;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// Extends <see cref="EventArgs"/> and adds the ability to handle Form View State.
    /// </summary>
    public class BcfViewStateEventArgs : EventArgs
    {
        private readonly List<object> viewStateField;

        /// <summary>
        /// Starts with an empty, mutable list that handlers can fill.
        /// </summary>
        public BcfViewStateEventArgs()
            : this(new List<object>())
        {
        }

        public BcfViewStateEventArgs(List<object> viewState)
        {
            // ViewState is never null, so handlers can add to it without checking.
            if (viewState == null)
                throw new ArgumentNullException("viewState");
            viewStateField = viewState;
        }

        public List<object> ViewState
        {
            get { return viewStateField; }
        }
    }
}
