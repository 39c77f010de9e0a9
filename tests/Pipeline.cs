/*
 * Builds an in-memory ASP.NET Core test server for a single test. The Pipeline object is itself
 * the Serilog sink and the environment, caller, exception handler and enrichment services, each
 * registered as this same singleton instance. The test's use callback adds the middlewares under
 * test, a catch-all route sends every path to the given endpoint, and the constructor starts the
 * server. Caller, Handleable, StatusCode and EnvironmentName can be changed between requests,
 * because the service methods read them on every call. SendAsync copies each response body into
 * memory so tests can read it after the server is done.
 */
using System.Text;
using CorrelationId.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Weltetor.Wildcat.Middlewares.Interfaces;
using DomainHttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;

// The UpgradeRequired tests share the middleware's static versions, so the tests run one after another
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Weltetor.Wildcat.Middlewares.Tests;

/// <summary>
/// A test server that runs the given middlewares as a host joins them, with fakes for what a host hands in
/// and a sink that collects the Serilog events.
/// </summary>
public sealed class Pipeline : ILogEventSink, IEnvironmentService, IHttpContextService, IMiddlewareExceptionHandler, ISerilogEnrichment, IAsyncDisposable
{
    private readonly WebApplication _app;

    public Pipeline(Action<WebApplication> use, RequestDelegate endpoint, string excludeLogsKey = "secret")
    {
        var builder = WebApplication.CreateSlimBuilder();
        // TestServer takes the place of the network server, so requests never leave the process.
        builder.WebHost.UseTestServer();
        // Verbose minimum and FromLogContext let every level and every pushed property reach
        // Events through Emit.
        builder.Services.AddSingleton<Serilog.ILogger>(new LoggerConfiguration().MinimumLevel.Verbose().Enrich.FromLogContext().WriteTo.Sink(this).CreateLogger());
        builder.Services.AddDefaultCorrelationId();
        // The key defaults to "secret"; RuleTests passes a blank key and expects construction to
        // throw.
        builder.Services.Configure<LoggingOptions>(o => o.ExcludeLogsKey = excludeLogsKey);
        builder.Services.AddSingleton<IEnvironmentService>(this);
        builder.Services.AddSingleton<IHttpContextService>(this);
        builder.Services.AddSingleton<IMiddlewareExceptionHandler>(this);
        builder.Services.AddSingleton<ISerilogEnrichment>(this);
        builder.Services.AddScoped<IContextCache, FakeContextCache>();
        _app = builder.Build();
        use(_app);
        // The catch-all pattern sends every path to the endpoint, and it is the pattern that tests
        // see as the logged Endpoint.
        _app.Map("/{**path}", endpoint);
        // Blocks until the server has started, because a constructor cannot await.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public List<LogEvent> Events { get; } = new();
    /// <summary>
    /// The same object is returned for every request until a test replaces it.
    /// </summary>
    public DomainHttpContext Caller { get; set; } = new();
    public bool Handleable { get; set; }
    public int? StatusCode { get; set; }
    public Guid InstanceId { get; } = Guid.NewGuid();
    public string EnvironmentName { get; set; } = "Development";
    public string Version => "1.2.3";
    public string OperatingSystem => "TestOS";
    /// <summary>
    /// A new settings object on each read.
    /// </summary>
    public JsonSerializerSettings DefaultJsonSerializerSettings => new();

    public async Task<HttpContext> SendAsync(string pathAndQuery, string method = "GET", string body = null, Action<HttpContext> configure = null)
    {
        var sent = await _app.GetTestServer().SendAsync(context =>
        {
            // "/api/orders?page=2" splits into path /api/orders and query string ?page=2; without
            // a '?' the query string stays empty.
            var parts = pathAndQuery.Split('?');
            context.Request.Method = method;
            context.Request.Path = parts[0];
            context.Request.QueryString = parts.Length > 1 ? new QueryString("?" + parts[1]) : QueryString.Empty;
            if (body != null)
            {
                context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            }
            // configure runs last, so it can override method, path or body and set headers or the
            // remote address.
            configure?.Invoke(context);
        });

        // The test server answers once the response starts; its body ends when the whole pipeline has run
        var responseBody = new MemoryStream();
        await sent.Response.Body.CopyToAsync(responseBody);
        responseBody.Position = 0;
        // Rewound to position 0 so Body reads from the start.
        sent.Response.Body = responseBody;
        return sent;
    }

    /// <summary>
    /// Reads to the end and leaves the stream there, so a second call on the same response returns
    /// an empty string.
    /// </summary>
    public static string Body(HttpContext context) => new StreamReader(context.Response.Body).ReadToEnd();

    /// <summary>
    /// Gives a scalar's raw value (such as a long or a Guid), the rendered text of a non-scalar
    /// property, and null for a missing name.
    /// </summary>
    public static object Property(LogEvent logEvent, string name) =>
        logEvent.Properties.TryGetValue(name, out var value) ? (value as ScalarValue)?.Value ?? value.ToString() : null;

    public void Emit(LogEvent logEvent) => Events.Add(logEvent);

    /// <summary>
    /// Gives the same Caller object for every request.
    /// </summary>
    public Task<DomainHttpContext> GetHttpContextAsync(CancellationToken cancellationToken) => Task.FromResult(Caller);

    public bool ShouldThrowOnReadRequestBodyException(Exception ex) => false;

    public bool IsHandleable(Exception ex) => Handleable;

    public int? GetStatusCode(Exception ex) => StatusCode;

    public RouteEndpoint GetRouteEndpoint(HttpContext context) => context.GetEndpoint() as RouteEndpoint;

    /// <summary>
    /// Always pushes UserId "user-1", the value MiddlewareTests checks for.
    /// </summary>
    public Task<Dictionary<string, string>> GetPushPropertiesAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new Dictionary<string, string> { { "UserId", "user-1" } });

    /// <summary>
    /// Stops the test server and disposes the application and its services.
    /// </summary>
    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class FakeContextCache : IContextCache
{
    /// <summary>
    /// Set by Dispose so a test can tell whether, and when, the scoped cache was disposed.
    /// </summary>
    public bool Disposed { get; private set; }

    public void Dispose() => Disposed = true;
}

public class FakeDecodedToken : IDecodedToken
{
    public IDictionary<string, object> Claims { get; } = new Dictionary<string, object>();
}
