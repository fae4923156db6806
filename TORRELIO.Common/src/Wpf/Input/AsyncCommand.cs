using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TORRELIO.Common.Wpf.Input
{
    /// <summary>
    /// A command that runs a task, as <see cref="AsyncCommand{T}"/> with the parameter left out.
    /// </summary>
    public class AsyncCommand : AsyncCommand<object>
    {
        /// <summary>
        /// Creates the command. Without <paramref name="canExecute"/> it can always execute.
        /// </summary>
        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null, IErrorHandler errorHandler = null)
            : base(
                  execute == null ? null : new Func<object, Task>(_ => execute()),
                  canExecute == null ? null : new Func<object, bool>(_ => canExecute()),
                  errorHandler)
        {
        }
    }

    /// <summary>
    /// A command that runs a task with the command parameter. It cannot execute again while its
    /// task runs. An exception from the task goes to the error handler; one the handler does not
    /// handle is rethrown on the calling context.
    /// A parameter that is not a <typeparamref name="T"/> is passed as the default value.
    /// </summary>
    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> execute;
        private readonly Func<T, bool> canExecute;
        private readonly IErrorHandler errorHandler;
        private bool isExecuting;

        /// <summary>
        /// Creates the command. Without <paramref name="canExecute"/> it can always execute.
        /// </summary>
        public AsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, IErrorHandler errorHandler = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
            this.errorHandler = errorHandler;
        }

        /// <summary>
        /// Raised whenever WPF re-queries its commands.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// False while the task runs, otherwise the result of the can-execute function.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return !this.isExecuting && (this.canExecute?.Invoke(ToParameter(parameter)) ?? true);
        }

        /// <summary>
        /// Runs the task with the parameter and waits for it without blocking.
        /// </summary>
        public async void Execute(object parameter)
        {
            this.isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await this.execute(ToParameter(parameter));
            }
            catch (Exception exception)
            {
                if (this.errorHandler == null || !this.errorHandler.HandleError(exception))
                    throw;
            }
            finally
            {
                this.isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private static T ToParameter(object parameter)
        {
            return parameter is T value ? value : default(T);
        }
    }
}
