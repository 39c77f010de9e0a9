namespace Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders
{
    public interface IDecodedToken
    {
        /// <summary>
        /// The token's claims by claim name.
        /// </summary>
        IDictionary<string, object> Claims { get; }
    }
}
