// The example host's part: the route endpoint and the Basic user's name for the log context.
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Weltetor.Wildcat.Middlewares.Interfaces;

namespace Weltetor.Wildcat.Middlewares.Example;

public class SerilogEnrichment : ISerilogEnrichment
{
    private readonly IHttpContextService _httpContextService;

    public SerilogEnrichment(IHttpContextService httpContextService)
    {
        _httpContextService = httpContextService;
    }

    /// <summary>
    /// Gives null when the request has no endpoint or its endpoint is not a route endpoint.
    /// </summary>
    public RouteEndpoint GetRouteEndpoint(HttpContext context) => context.GetEndpoint() as RouteEndpoint;

    public async Task<Dictionary<string, string>> GetPushPropertiesAsync(CancellationToken cancellationToken)
    {
        var properties = new Dictionary<string, string>();
        // In this host the caller comes from the Basic Authorization header, so only Basic
        // requests carry a user name.
        var userName = (await _httpContextService.GetHttpContextAsync(cancellationToken)).BasicAuthUser?.UserName;
        // Without a user name the result is an empty dictionary, never null.
        if (userName != null)
        {
            properties.Add("UserName", userName);
        }
        return properties;
    }
}
