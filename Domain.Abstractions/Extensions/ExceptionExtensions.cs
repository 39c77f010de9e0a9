using System.Reflection;

namespace Weltetor.Wildcat.Domain.Abstractions.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Unwraps AggregateException and TargetInvocationException down to the exception that was really thrown.
        /// </summary>
        public static Exception GetRelevantException(this Exception ex)
        {
            while (ex.InnerException != null && (ex is AggregateException || ex is TargetInvocationException))
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        public static bool IsCancel(this Exception ex)
        {
            return ex is OperationCanceledException;
        }
    }
}
