/*
 * Extension methods on IApplicationBuilder that each add one middleware type to the pipeline, so
 * the order in which they are called sets the order in which those middlewares run.
 * UseExcludeLogging first checks the registered LoggingOptions and refuses to add its middleware
 * when they are invalid.
 */
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;

namespace Weltetor.Wildcat.Middlewares.Extensions
{
    public static class MiddlewareExtensions
    {
        public static IApplicationBuilder UseDisposeRequestServicesMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DisposeRequestServicesMiddleware>();
        }
        public static IApplicationBuilder UseExceptions(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ExceptionHandlerMiddleware>();
        }
        public static IApplicationBuilder UseRequestMonitoring(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<RequestMonitoringMiddleware>();
        }
        public static IApplicationBuilder UseResponseRewindMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ResponseRewindMiddleware>();
        }
        public static IApplicationBuilder UseSerilogEnrichmentLogging(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<SerilogEnrichmentLoggingMiddleware>();
        }
        public static IApplicationBuilder UseUpgradeRequiredMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<UpgradeRequiredMiddleware>();
        }
        public static IApplicationBuilder UseAddHeadersMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<AddHeadersMiddleware>();
        }
        /// <summary>
        /// Enhance logging middleware only for excluded from logging endpoints.
        /// </summary>
        public static IApplicationBuilder UseExcludeLogging(this IApplicationBuilder builder)
        {
            // The options are resolved as IOptions<LoggingOptions> and read through
            // IOptions<IConfigOptions>. The as-cast relies on IOptions being covariant and on
            // LoggingOptions implementing IConfigOptions.
            if (!(builder.ApplicationServices.GetService(typeof(IOptions<LoggingOptions>)) as IOptions<IConfigOptions>).Value.IsValid())
            {
                // Throwing during pipeline setup makes invalid logging options fail at startup
                // rather than on each request.
                throw new System.InvalidOperationException("Invalid option configuration for the type : LoggingOptions.");
            }
            return builder.UseMiddleware<ExcludeLoggingMiddleware>();
        }
    }
}
