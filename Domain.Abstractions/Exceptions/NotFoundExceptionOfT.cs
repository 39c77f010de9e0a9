namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    /// <summary>
    /// An entity of type T was not found.
    /// </summary>
    public class NotFoundException<T> : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
