/*
 * Messenger message carrying the module a configuration was applied to, with optional sender and
 * target handed to MessageBase.
 */
using Torrelio.Net.Module;
using System;

namespace Torrelio.IPConfig.UI.Components.Messages
{
    public class ConfigurationApplied : GalaSoft.MvvmLight.Messaging.MessageBase
    {
        public IModule Module { get; private set; }

        public ConfigurationApplied(IModule module, Object sender = null, Object target = null)
            : base(sender, target)
        {
            this.Module = module;
        }
    }
}
