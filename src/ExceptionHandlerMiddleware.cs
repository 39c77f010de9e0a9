/*
 * Catches any exception thrown further down the pipeline and turns it into an HTTP status and,
 * where allowed, a JSON error body. It also records in the request items whether the failure
 * counted as handled. Handled failures end quietly and others are logged as errors. The exception
 * is never rethrown, so middleware above this one sees a normal return. The "IsUnhandledException"
 * item it sets is read later when a log level is chosen for the request.
 */
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Middlewares.Helpers;
using Weltetor.Wildcat.Middlewares.Interfaces;
using Microsoft.AspNetCore.Http;
using ILogger = Serilog.ILogger;

namespace Weltetor.Wildcat.Middlewares;

public class ExceptionHandlerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _log;
    private readonly IMiddlewareExceptionHandler _middlewareExceptionHandler;
    private readonly IEnvironmentService _environmentService;

    public ExceptionHandlerMiddleware(RequestDelegate next,
        ILogger log,
        IMiddlewareExceptionHandler middlewareExceptionHandler,
        IEnvironmentService environmentService)
    {
        _next = next;
        _log = log;
        _middlewareExceptionHandler = middlewareExceptionHandler;
        _environmentService = environmentService;
    }
        
    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next.Invoke(context);
        }
        catch (Exception ex)
        {
            var inner = ex.GetRelevantException();
            // The response is written before the handleable check, so both kinds of failure get a
            // status code.
            await HandleExceptionAsync(context, inner);

            if (IsHandleable(inner))
            {
                context.Items.Add("IsUnhandledException", false);
                return;
            }

            context.Items.Add("IsUnhandledException", true);
            // Logs the caught exception itself, not the inner one that was used to build the
            // response.
            _log.Error(ex, "Unhandled exception");
        }
    }

    private async Task HandleExceptionAsync(HttpContext context, Exception ex)
    {
        // Once headers are sent, the status and body can no longer change, so this path only logs
        // a warning.
        if (context.Response.HasStarted)
        {
            _log.Warning(ex, "The response has already started, the error handler will not modify the response.");
            return;
        }

        context.Response.StatusCode = ExceptionHandlerHelper.GetHttpStatusCode(ex, _middlewareExceptionHandler);
        // In production a 5xx status is sent with no body; other statuses, and every status
        // outside production, get the JSON result.
        if (_environmentService.IsProduction())
        {
            if (context.Response.StatusCode.ToString().StartsWith('5'))
            {
                return;
            }
        }
        
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(ExceptionHandlerHelper.GetResult(ex,
            _environmentService.DefaultJsonSerializerSettings));
    }

    private bool IsHandleable(Exception ex)
    {
        if (_middlewareExceptionHandler.IsHandleable(ex))
        {
            return true;
        }

        // The generic check matches any closed NotFoundException<T>, whatever its type argument.
        if (ex is BadRequestException
            || ex is ValidationException
            || ex is LockedException
            || ex is RequestException
            || ex is UnauthorizedException
            || ex is ForbiddenException
            || ex is NotFoundException
            || ex.GetType().IsGenericType && ex.GetType().GetGenericTypeDefinition() == typeof(NotFoundException<>)
            || ex.IsCancel())
        {
            return true;
        }

        return false;
    }
}
