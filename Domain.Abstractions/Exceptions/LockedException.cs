/*
 * An exception for a locked object that carries the object's id, its type and a timeout next to
 * the message, all read-only once constructed.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class LockedException : Exception
    {
        public LockedException(string message, Guid objectId, Type objectType, TimeSpan timeout) : base(message)
        {
            ObjectId = objectId;
            ObjectType = objectType;
            Timeout = timeout;
        }

        public Guid ObjectId { get; }
        public Type ObjectType { get; }
        public TimeSpan Timeout { get; }
    }
}
