/*
 * Reports failures from asynchronous commands by resolving the registered dialog service and
 * showing the exception in an error dialog; it returns true for every exception.
 */
using System;
using System.ComponentModel.Design;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using TORRELIO.Common;
using Torrelio.IPConfig.UI.Components.Services;
using Properties = Torrelio.IPConfig.Properties;

namespace Torrelio.IPConfig.Services
{
	class AsyncCommandErrorHandler : IAsyncCommandErrorHandler, IErrorHandler
	{
		public bool HandleError(Exception exception)
		{
			var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
			dialogService.ShowError(exception, Properties.Resources.ErrorMessage_Caption, null, null);
			return true;
		}
	}
}
