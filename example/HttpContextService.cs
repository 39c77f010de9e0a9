// The example host's part: a plain stand-in for the sign-in service. It takes the user name of a
// Basic Authorization header as it comes, with no password check, and knows no other scheme.
using System.Text;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using DomainHttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;

namespace Weltetor.Wildcat.Middlewares.Example;

public class HttpContextService : IHttpContextService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<DomainHttpContext> GetHttpContextAsync(CancellationToken cancellationToken)
    {
        var result = new DomainHttpContext();
        var authorization = (string)_httpContextAccessor.HttpContext?.Request.Headers.Authorization;
        if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            result.BasicAuthUser = new BasicAuthUser { UserName = credentials.Split(':')[0] };
        }
        return Task.FromResult(result);
    }
}
