using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts
{
    /// <summary>
    /// Gives the caller's identity for the current request.
    /// </summary>
    public interface IHttpContextService
    {
        Task<HttpContext> GetHttpContextAsync(CancellationToken cancellationToken);
    }
}
