/*
 * Times each request and writes one structured Serilog event about it once the rest of the
 * pipeline has finished. Request fields are captured first. After the response, it skips OPTIONS
 * requests, requests flagged to skip monitoring, and requests that are neither HTTP/2 nor under
 * /api or /public/api. Caller identity and response details are added next, plus the request and
 * response bodies for warnings, errors and 201 responses. Every field is then pushed onto the log
 * context for the single write.
 */
using System.Diagnostics;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Weltetor.Wildcat.Middlewares.Constants;
using Weltetor.Wildcat.Middlewares.Extensions;
using Weltetor.Wildcat.Middlewares.Interfaces;
using Microsoft.AspNetCore.Http;
using Serilog.Context;
using DomainHttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;
using ILogger = Serilog.ILogger;

namespace Weltetor.Wildcat.Middlewares;

public class RequestMonitoringMiddleware
{
    private readonly IMiddlewareExceptionHandler _middlewareExceptionHandler;
    private readonly IHttpContextService _httpContextService;
    private readonly RequestDelegate _next;
    private readonly ILogger _log;
    private readonly List<int> _ignoredHttpStatusCodes;
    
    public RequestMonitoringMiddleware(IMiddlewareExceptionHandler middlewareExceptionHandler,
        IHttpContextService httpContextService,
        RequestDelegate next,
        ILogger log)
    {
        _middlewareExceptionHandler = middlewareExceptionHandler;
        _httpContextService = httpContextService;
        _next = next;
        _log = log;

        // Responses with these statuses are never logged.
        _ignoredHttpStatusCodes = new List<int>
        {
            StatusCodes.Status401Unauthorized,
            StatusCodes.Status429TooManyRequests
        };
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Request fields are read before the downstream call; response fields are added only after
        // it.
        var monitoringFields = new Dictionary<string, object>
        {
            { "RequestMethod", context.Request.Method },
            { "RequestPath", context.Request.Path.Value },
            { "RequestContentLength", context.Request.ContentLength },
            { "RequestContentType", context.Request.ContentType },
            { "RequestProtocol", context.Request.Protocol },
            { "ConnectionRemoteIpAddress", context.Connection?.RemoteIpAddress?.ToString() }
        };

        var sw = new Stopwatch();
        sw.Start();
        await _next(context);
        sw.Stop();

        if (context.Request.Method == HttpMethods.Options)
        {
            return;
        }

        if (context.Items.ContainsKey(HttpContextItems.SkipRequestMonitoring) &&
            context.Items.TryGetValue(HttpContextItems.SkipRequestMonitoring, out var value) &&
            value is true)
        {
            return;
        }

        // All three conditions must hold for a skip, so every HTTP/2 request is monitored whatever
        // its path. StartsWithSegments matches whole segments case-insensitively, so "/API/x"
        // counts and "/apix" does not.
        if (context.Request.Protocol != "HTTP/2" &&
            !context.Request.Path.StartsWithSegments(new PathString("/api")) &&
            !context.Request.Path.StartsWithSegments(new PathString("/public/api")))
        {
            return;
        }
        
        // This one fetched context feeds all three identity helpers below.
        var httpContext = await _httpContextService.GetHttpContextAsync(context.RequestAborted);

        AddAuthorizationEmail(monitoringFields, context, httpContext);
        AddBasicAuthUser(monitoringFields, context, httpContext);
        AddApiToken(monitoringFields, context, httpContext);
        
        monitoringFields.Add("ElapsedTotalMilliSeconds", sw.ElapsedMilliseconds);
        monitoringFields.Add("ResponseStatusCode", context.Response.StatusCode);
        monitoringFields.Add("ResponseContentLength", context.Response.ContentLength);
        monitoringFields.Add("ResponseContentType", context.Response.ContentType);
        // Only 5xx counts as an error here: 404 gives false and 503 gives true.
        monitoringFields.Add("ResponseIsError", context.Response.StatusCode is >= 500 and < 600);

        await WriteToSerilog(monitoringFields, context);
    }

    private void AddAuthorizationEmail(Dictionary<string, object> monitoringFields, HttpContext context, DomainHttpContext httpContext)
    {
        // No identity fields are logged for a 401 response. The email is added only when the
        // decoded token carries a non-blank "email" claim.
        if (context.Response.StatusCode == StatusCodes.Status401Unauthorized
            || httpContext?.DecodedToken == null || !httpContext.DecodedToken.Claims.ContainsKey("email"))
        {
            return;
        }
        
        var authorizationEmail = httpContext.DecodedToken.Claims["email"].ToString();
        if (string.IsNullOrWhiteSpace(authorizationEmail))
        {
            return;
        }
        
        monitoringFields.Add("AuthorizationEmail", authorizationEmail);
    }

    private void AddBasicAuthUser(Dictionary<string, object> monitoringFields, HttpContext context, DomainHttpContext httpContext)
    {
        if (context.Response.StatusCode == StatusCodes.Status401Unauthorized
            || string.IsNullOrWhiteSpace(httpContext.BasicAuthUser?.UserName))
        {
            return;
        }
        monitoringFields.Add("BasicAuthUserName", httpContext.BasicAuthUser.UserName);
    }

    private void AddApiToken(Dictionary<string, object> monitoringFields, HttpContext context, DomainHttpContext httpContext)
    {
        // Both token fields are added together or not at all.
        if (context.Response.StatusCode == StatusCodes.Status401Unauthorized || httpContext?.ApiToken == null)
        {
            return;
        }
        
        monitoringFields.Add("ApiTokenName", httpContext.ApiToken.Name);
        monitoringFields.Add("ApiTokenId", httpContext.ApiToken.Id);
    }
        
    private async Task WriteToSerilog(Dictionary<string, object> fields, HttpContext context)
    {
        // The status is read back from the field added in InvokeAsync, so that field must exist
        // before this runs.
        var code = (int)fields["ResponseStatusCode"];
        var level = Serilog.Events.LogEventLevel.Verbose;
        
        if (_ignoredHttpStatusCodes.Any(i => i == code))
        {
            return;
        }
        
        // 3xx, 4xx and 580 become Warning, the remaining 5xx become Error, and anything else, such
        // as 200 or 201, stays Verbose. For example, 404 gives Warning and 503 gives Error.
        if ((code >= 300 && code <= 399) || (code >= 400 && code <= 499) || code == 580)
        {
            // Warnings
            level = Serilog.Events.LogEventLevel.Warning;
        }
        else if (code >= 500 && code <= 599)
        {
            // Handleable and unhandled errors
            level = Serilog.Events.LogEventLevel.Error;
        }

        // When the exception handler marked the failure as handled, the level drops to Warning
        // even for a 5xx, so a handled exception mapped to 500 is logged as Warning.
        if (context.Items.ContainsKey("IsUnhandledException") && !(bool)context.Items["IsUnhandledException"])
        {
            level = Serilog.Events.LogEventLevel.Warning;
        }
        
        var requestBody = string.Empty;
        var requestQueryString = string.Empty;
        var responseBody = string.Empty;
        
        // Bodies and the query string are gathered only for Warning, Error and 201 Created, so
        // other successful requests are logged without them. Blank values are left out.
        if (level == Serilog.Events.LogEventLevel.Warning || level == Serilog.Events.LogEventLevel.Error || code == StatusCodes.Status201Created)
        {
            requestBody = await context.GetRequestBodyAsync(_middlewareExceptionHandler);
            requestQueryString = context.GetRequestQueryString();
            responseBody = await context.GetResponseBodyAsync();
            
            if (!string.IsNullOrWhiteSpace(requestBody))
            {
                fields.Add("RequestBody", requestBody);
            }

            if (!string.IsNullOrWhiteSpace(requestQueryString))
            {
                fields.Add("RequestQueryString", requestQueryString);
            }

            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                fields.Add("ResponseBody", responseBody);
            }
        }
        
        var disposables = new List<IDisposable>();

        try
        {
            foreach (var field in fields)
            {
                // Each field becomes a log-context property for the one write below, so the event
                // carries fields the message template does not name.
                disposables.Add(LogContext.PushProperty(field.Key, field.Value));
            }

            _log.Write(
                level,
                "HTTP {RequestMethod} {RequestPath} responded {ResponseStatusCode} in {ElapsedTotalMilliSeconds} ms.",
                fields["RequestMethod"], fields["RequestPath"], fields["ResponseStatusCode"], fields["ElapsedTotalMilliSeconds"]);
        }
        finally
        {
            // Disposing pops the properties again, so they do not attach to later events on the
            // same async flow.
            foreach (var disposable in disposables)
            {
                disposable?.Dispose();
            }
        }
    }
}
