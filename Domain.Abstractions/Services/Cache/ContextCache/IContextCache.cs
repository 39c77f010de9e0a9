namespace Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache
{
    /// <summary>
    /// A per-request cache, disposed when the request ends.
    /// </summary>
    public interface IContextCache : IDisposable
    {
    }
}
