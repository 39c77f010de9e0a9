/*
 * An exception for something not found, with an optional error code kept read-only.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message, Guid? errorCode = null) : base(message)
        {
            ErrorCode = errorCode;
        }

        public Guid? ErrorCode { get; }
    }
}
