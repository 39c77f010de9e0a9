/*
 * Stamps each response with the running instance's id and environment name from the environment
 * service, then hands the request on unchanged.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Microsoft.AspNetCore.Http;

namespace Weltetor.Wildcat.Middlewares;

public class AddHeadersMiddleware
{
    private readonly IEnvironmentService _environmentService;
    private readonly RequestDelegate _next;

    public AddHeadersMiddleware(RequestDelegate next, IEnvironmentService environmentService)
    {
        _next = next;
        _environmentService = environmentService;
    }
        
    public async Task Invoke(HttpContext context)
    {
        // Headers are appended before the rest of the pipeline runs, so they are in place before
        // any downstream code can start the response.
        Handle(context);
        await _next.Invoke(context);
    }

    private void Handle(HttpContext context)
    {
        context.Response.Headers.Append("InstanceId", _environmentService.InstanceId.ToString());
        context.Response.Headers.Append("Environment", _environmentService.EnvironmentName);
    }
}
