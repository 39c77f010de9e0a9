using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;

namespace Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts
{
    /// <summary>
    /// Who made the current request: a decoded token, a basic-auth user or an API token.
    /// </summary>
    public class HttpContext
    {
        public IDecodedToken DecodedToken { get; set; }
        public BasicAuthUser BasicAuthUser { get; set; }
        public ApiToken ApiToken { get; set; }
    }

    public class BasicAuthUser
    {
        public string UserName { get; set; }
    }

    public class ApiToken
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
    }
}
