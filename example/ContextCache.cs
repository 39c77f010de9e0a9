// The example host's part: a per-request cache that holds nothing and logs its dispose.
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache;
using ILogger = Serilog.ILogger;

namespace Weltetor.Wildcat.Middlewares.Example;

public class ContextCache : IContextCache
{
    private readonly ILogger _log;
    private bool _disposed;

    public ContextCache(ILogger log)
    {
        _log = log;
    }

    public void Dispose()
    {
        // The container disposes scoped services too, after the middleware already has.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _log.Information("Context cache disposed");
    }
}
