/*
 * Messenger message carrying the view model whose view is to be closed or hidden, with optional
 * sender and target handed to MessageBase.
 */
using GalaSoft.MvvmLight.Messaging;
using System;

namespace Torrelio.IPConfig.UI.Components.Messages
{
    public class CloseOrHideView : MessageBase
    {
        public object ViewModel { get; private set; }

        public CloseOrHideView(object viewModel, Object sender = null, Object target = null)
            : base(sender, target)
        {
            ViewModel = viewModel;
        }
    }
}
