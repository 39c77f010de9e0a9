using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

// ReSharper disable PossibleNullReferenceException

namespace Weltetor.Wildcat.Middlewares.Interfaces
{
    /// <summary>
    /// Define custom enrichment properties such as userId for serilog logging
    /// </summary>
    public interface ISerilogEnrichment
    {
        /// <summary>
        /// Extracting a route endpoint based on the request context and defining
        /// the semantic meaning for that endpoint pattern such as route name, controller name, and action name.
        /// </summary>
        /// <param name="context">The request context</param>
        RouteEndpoint GetRouteEndpoint(HttpContext context);

        /// <summary>
        /// Retrieve push log properties for serilog image such as userId.
        /// </summary>
        /// <returns>List of properties to log (string, string)</returns>
        Task<Dictionary<string, string>> GetPushPropertiesAsync(CancellationToken cancellationToken);
    }
}
