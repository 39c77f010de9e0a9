/*
 * A message-only exception, recognised by its type rather than any field.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
