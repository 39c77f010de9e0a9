/*
 * Pushes request-wide Serilog context properties for the rest of the pipeline: the matched
 * endpoint name, correlation id, environment version and operating system, outlet and tenant ids
 * taken from the path, and any extra properties the enrichment service supplies. Every pushed
 * property is disposed once downstream returns, so only log events written during this request
 * carry them.
 */
using CorrelationId.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Middlewares.Interfaces;
using Microsoft.AspNetCore.Http;
using Serilog.Context;

namespace Weltetor.Wildcat.Middlewares;

public class SerilogEnrichmentLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ICorrelationContextAccessor _correlationContextAccessor;
    private readonly IEnvironmentService _environmentService;

    public SerilogEnrichmentLoggingMiddleware(RequestDelegate next,
        ICorrelationContextAccessor correlationContextAccessor,
        IEnvironmentService environmentService)
    {
        _next = next;
        _correlationContextAccessor = correlationContextAccessor;
        _environmentService = environmentService;
    }

    public async Task Invoke(HttpContext context,
        ISerilogEnrichment serilogEnrichment)
    {
        var endpoint = serilogEnrichment.GetRouteEndpoint(context);

        var absoluteUri = context.Request?.Path.ToString();
        // A failed parse leaves the default Guid, which the checks below treat as absent, so no
        // OutletId or TenantId is pushed.
        Guid.TryParse(GetAggregateIdFromPath(absoluteUri, "/Outlets/"), out var parsedOutletId);
        Guid.TryParse(GetAggregateIdFromPath(absoluteUri, "/Tenants/"), out var parsedTenantId);
        
        var disposables = new List<IDisposable>();
        try
        {
            if (parsedOutletId != default)
            {
                disposables.Add(LogContext.PushProperty("OutletId", parsedOutletId));
            }
            
            if (parsedTenantId != default)
            {
                disposables.Add(LogContext.PushProperty("TenantId", parsedTenantId));
            }
            
            disposables.Add(LogContext.PushProperty("Endpoint", endpoint?.DisplayName ?? string.Empty));
            disposables.Add(LogContext.PushProperty("XCorrelationId", _correlationContextAccessor.CorrelationContext.CorrelationId));
            disposables.Add(LogContext.PushProperty("EnvironmentVersion", _environmentService.Version));
            disposables.Add(LogContext.PushProperty("EnvironmentOperatingSystem", _environmentService.OperatingSystem));

            // Extra properties are skipped when the request is already aborted. A cancellation
            // while they are being fetched is swallowed, so the request still proceeds.
            if (!context.RequestAborted.IsCancellationRequested)
            {
                try
                {
                    var pushProperties = await serilogEnrichment.GetPushPropertiesAsync(context.RequestAborted);
                    
                    foreach (var (key, value) in pushProperties)
                    {
                        disposables.Add(LogContext.PushProperty(key, value));
                    }
                }
                catch (OperationCanceledException) { }
            }
            
            // Downstream runs inside the try, so the finally pops the properties even if it
            // throws.
            await _next.Invoke(context);
        }
        finally
        {
            foreach (var disposable in disposables)
            {
                disposable?.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the 36 characters after the first case-insensitive match of the segment, which is
    /// the length of a hyphenated GUID text. It returns null when either input is empty, the
    /// segment is absent, too few characters follow, or anything throws. For "/api/outlets/"
    /// followed by a GUID, the match at index 4 plus the 9-character segment gives start 13.
    /// </summary>
    private string GetAggregateIdFromPath(string path, string aggregate)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(aggregate))
        {
            return null;
        }
        
        try
        {
            if (path.Contains(aggregate, StringComparison.OrdinalIgnoreCase))
            {
                var idIndex = path.IndexOf(aggregate, StringComparison.OrdinalIgnoreCase);
                if (idIndex + aggregate.Length + 36 <= path.Length)
                {
                    return path.Substring(idIndex + aggregate.Length, 36);
                }
                
                return null;
            }
            return null;
        }
        catch 
        {
            return null;
        }
    }
}
