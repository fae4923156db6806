using System;
using System.Text;

namespace TORRELIO.Common
{
    /// <summary>
    /// Extension methods for exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Describes the exception and all its inner exceptions, each with its type, message and
        /// stack trace, outermost first.
        /// </summary>
        public static string FullDescription(this Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            var builder = new StringBuilder();
            AppendDescription(builder, exception, 0);
            return builder.ToString().TrimEnd();
        }

        private static void AppendDescription(StringBuilder builder, Exception exception, int level)
        {
            var indent = new string(' ', level * 2);
            builder.Append(indent).Append(exception.GetType().FullName).Append(": ").AppendLine(exception.Message);
            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                foreach (var line in exception.StackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    builder.Append(indent).AppendLine(line);
            }

            // An aggregate carries several inner exceptions; any other exception at most one.
            if (exception is AggregateException aggregateException)
            {
                foreach (var innerException in aggregateException.InnerExceptions)
                    AppendDescription(builder, innerException, level + 1);
            }
            else if (exception.InnerException != null)
            {
                AppendDescription(builder, exception.InnerException, level + 1);
            }
        }
    }
}
