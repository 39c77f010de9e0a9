/*
 * Lets a caller mark a request's log events with an ExcludeLogs property by sending an
 * "excludelogs" header whose value equals the configured key. A wrong key ends the request with
 * 403, and the rest of the pipeline never runs.
 */
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Serilog.Context;

namespace Weltetor.Wildcat.Middlewares;

public class ExcludeLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly LoggingOptions _options;

    public ExcludeLoggingMiddleware(RequestDelegate next, IOptions<LoggingOptions> options)
    {
        _next = next;
        _options = options.Value;
    }
        
    public async Task Invoke(HttpContext context)
    {
        if (context.Request.Headers.ContainsKey("excludelogs"))
        {
            if (context.Request.Headers["excludelogs"] != _options.ExcludeLogsKey)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("Exclude logging key validation failed.");
                return;
            }
            
            // The property stays pushed until downstream returns, so every event logged during the
            // request carries it.
            using (LogContext.PushProperty("ExcludeLogs", true))
            {
                await  _next.Invoke(context);
            }
        }
        else
        {
            await _next.Invoke(context);
        }
    }
}
