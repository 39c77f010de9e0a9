/*
 * An exception for a failed print, with an optional error code kept read-only.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class PrintException : Exception
    {
        public PrintException(string message, Guid? errorCode = null) : base(message)
        {
            ErrorCode = errorCode;
        }

        public Guid? ErrorCode { get; }
    }
}
