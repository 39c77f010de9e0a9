/*
 * Lets the rest of the pipeline finish, then disposes the per-request context cache.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache;
using Microsoft.AspNetCore.Http;

namespace Weltetor.Wildcat.Middlewares;

public class DisposeRequestServicesMiddleware
{
    private readonly RequestDelegate _next;

    public DisposeRequestServicesMiddleware(RequestDelegate next)
    {
        _next = next;
    }
        
    /// <summary>
    /// The cache arrives as an Invoke parameter, so it is resolved from the request's services on
    /// each call rather than once for the middleware.
    /// </summary>
    public async Task Invoke(HttpContext context, IContextCache contextCache)
    {
        await _next.Invoke(context);
        contextCache.Dispose();
    }
}
