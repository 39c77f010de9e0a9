/*
 * Declares an asynchronous contract for obtaining an IDecodedToken, which callers can cancel
 * through a CancellationToken.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.Middlewares.Interfaces
{
    public interface IDecodedTokenAccessor
    {
        Task<IDecodedToken> GetTokenAsync(CancellationToken cancellationToken);
    }
}
