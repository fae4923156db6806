using System;

namespace TORRELIO.Common
{
    /// <summary>
    /// Receives exceptions that cannot be passed back to a caller, such as those of a command.
    /// </summary>
    public interface IErrorHandler
    {
        /// <summary>
        /// Handles the exception. Returns true when it was handled, false when it should be
        /// rethrown.
        /// </summary>
        bool HandleError(Exception exception);
    }
}
