/*
 * A message-only exception, known to handlers by its type alone.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }
}
