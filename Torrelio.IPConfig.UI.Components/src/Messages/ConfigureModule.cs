/*
 * Messenger message carrying the module given to its constructor for configuring, with optional
 * sender and target handed to MessageBase.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using Torrelio.Net.Module;

namespace Torrelio.IPConfig.UI.Components.Messages
{
    public class ConfigureModule : MessageBase
    {

        public IModule Module { get; private set; }

        public ConfigureModule(IModule moduleToConfigure, Object sender = null, Object target = null)
            : base(sender, target)
        {
            Module = moduleToConfigure;
        }
    }

}
