/*
 * A message-only exception, told apart from the others by its type.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class ForbiddenException : Exception
    {
        public ForbiddenException(string message) : base(message)
        {
        }
    }
}
