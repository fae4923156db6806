/*
 * Points the common service locator at SimpleIoc.Default and registers the dialog service, the
 * error handler and both view models in its constructor. The two properties then resolve view
 * models through the locator. SimpleIoc returns one cached instance per type, and it fills
 * ModuleScanViewModel's constructor parameters from the services registered here.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace Torrelio.IPConfig.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        #region Constructors

        public ViewModelLocator()
        {
            // This must run before the properties are read, because they resolve through
            // ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Services
            SimpleIoc.Default.Register<GalaSoft.MvvmLight.Views.IDialogService, Torrelio.IPConfig.Services.MessageDialogService>();
            SimpleIoc.Default.Register<UI.Components.Services.IAsyncCommandErrorHandler, Torrelio.IPConfig.Services.AsyncCommandErrorHandler>();

            // ViewModels
            SimpleIoc.Default.Register<ModuleScanViewModel>();
            SimpleIoc.Default.Register<MainWindowViewModel>();
        }

        #endregion

        #region Instances of viewmodels

        public MainWindowViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainWindowViewModel>();
            }
        }

        public ModuleScanViewModel ModuleScan
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ModuleScanViewModel>();
            }
        }

        #endregion

        #region Cleanup

        public static void Cleanup()
        {
        }

        #endregion
    }
}
