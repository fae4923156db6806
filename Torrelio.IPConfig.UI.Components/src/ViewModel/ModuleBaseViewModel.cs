/*
 * Base view model that wraps a module. The constructor refuses null, so Description never
 * dereferences a missing module.
 */
using Torrelio.Net.Module;
using GalaSoft.MvvmLight;
using System;

namespace Torrelio.IPConfig.UI.Components.ViewModel
{
    public class ModuleBaseViewModel : ViewModelBase
    {
        public string Description => this.Module.Description;

        public IModule Module { get; }

        public ModuleBaseViewModel(IModule module)
        {
            this.Module = module ?? throw new ArgumentNullException(nameof(module));
        }
    }
}
