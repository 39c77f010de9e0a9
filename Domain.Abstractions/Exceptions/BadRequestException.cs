/*
 * An exception for a rejected request that carries an optional error code and any extra data, both
 * read-only once constructed.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class BadRequestException : Exception
    {
        public BadRequestException(string message, Guid? errorCode = null, object additionalData = null) : base(message)
        {
            ErrorCode = errorCode;
            AdditionalData = additionalData;
        }

        public Guid? ErrorCode { get; }
        public object AdditionalData { get; }
    }
}
