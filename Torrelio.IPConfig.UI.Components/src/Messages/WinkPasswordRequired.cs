/*
 * Messenger message that hands a WinkPasswordViewModel to whoever receives it. Its optional sender
 * and target are passed on to MessageBase.
 */
using GalaSoft.MvvmLight.Messaging;
using Torrelio.IPConfig.UI.Components.ViewModel;
using System;

namespace Torrelio.IPConfig.UI.Components.Messages
{
    public class WinkPasswordRequired : MessageBase
    {
        public WinkPasswordViewModel WinkPasswordViewModel { get; private set; }

        public WinkPasswordRequired(WinkPasswordViewModel winkPasswordViewModel, Object sender = null, Object target = null)
            : base(sender, target)
        {
            WinkPasswordViewModel = winkPasswordViewModel;
        }
    }
}
