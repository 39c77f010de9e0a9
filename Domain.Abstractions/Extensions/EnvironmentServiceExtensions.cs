/*
 * Tells whether the environment name equals Production in any letter case, so "production" matches
 * too and a null name gives false.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services;

namespace Weltetor.Wildcat.Domain.Abstractions.Extensions
{
    public static class EnvironmentServiceExtensions
    {
        public static bool IsProduction(this IEnvironmentService environmentService)
        {
            return string.Equals(environmentService.EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase);
        }
    }
}
