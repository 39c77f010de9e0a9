/*
 * Integration tests that run each middleware, alone or beside one partner, through a Pipeline test
 * server. They check the status, headers and body the client gets and the Serilog events captured
 * along the way. Each test builds its own Pipeline and disposes it with await using, so services
 * and collected events never carry over between tests. The UpgradeRequired test also reads the
 * middleware's static version store through reflection, which is one reason the assembly runs
 * tests one at a time. UpgradePipeline and SendVersionAsync are shared with RuleTests through a
 * static using.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using CorrelationId;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache;
using Weltetor.Wildcat.Middlewares.Extensions;
using Weltetor.Wildcat.Middlewares.Helpers;
using Xunit;
using static Weltetor.Wildcat.Middlewares.Tests.Pipeline;

namespace Weltetor.Wildcat.Middlewares.Tests;

/// <summary>
/// One test a middleware, each through a pipeline that a host would build.
/// </summary>
public class MiddlewareTests
{
    /// <summary>
    /// One random code per test run, so a code read back from a response or helper can be compared
    /// with the one thrown.
    /// </summary>
    private static readonly Guid ErrorCode = Guid.NewGuid();

    [Fact]
    public async Task UseExceptions_MapsAKnownExceptionToItsStatusAndLogsAnUnhandledOne()
    {
        // The endpoint chooses by path: /bad throws a BadRequestException with code and data, and
        // any other path throws an exception type with no mapped status.
        await using var pipeline = new Pipeline(app => app.UseExceptions(), context =>
            throw (context.Request.Path == "/bad" ? new BadRequestException("Bad order", ErrorCode, "extra") : new InvalidOperationException("boom")));

        var bad = await pipeline.SendAsync("/bad");
        var json = JObject.Parse(Body(bad));
        Assert.Equal(400, bad.Response.StatusCode);
        Assert.Equal("Bad order", (string)json["Message"]);
        Assert.Equal(ErrorCode, (Guid)json["ErrorCode"]);
        Assert.Equal("extra", (string)json["AdditionalData"]);
        // A mapped exception is answered with its JSON body and writes no log event.
        Assert.Empty(pipeline.Events);

        var failed = await pipeline.SendAsync("/boom");
        // The unmapped exception gives 500 and exactly one Error event that carries the thrown
        // exception.
        Assert.Equal(500, failed.Response.StatusCode);
        var logged = Assert.Single(pipeline.Events);
        Assert.Equal(LogEventLevel.Error, logged.Level);
        Assert.IsType<InvalidOperationException>(logged.Exception);
    }

    [Fact]
    public async Task UseRequestMonitoring_LogsAnApiRequestOnce()
    {
        await using var pipeline = new Pipeline(app => app.UseRequestMonitoring(), context => context.Response.WriteAsync("ok"));

        // A PUT on an /api path is monitored once, and the event holds method, path, status and
        // the elapsed time as a long.
        await pipeline.SendAsync("/api/orders", "PUT");

        var logged = Assert.Single(pipeline.Events);
        Assert.Equal("PUT", Property(logged, "RequestMethod"));
        Assert.Equal("/api/orders", Property(logged, "RequestPath"));
        // The endpoint never sets a status, so the default 200 is what gets logged.
        Assert.Equal(200, Property(logged, "ResponseStatusCode"));
        Assert.IsType<long>(Property(logged, "ElapsedTotalMilliSeconds"));
    }

    [Fact]
    public async Task UseResponseRewindMiddleware_LetsTheMonitorReadTheBodyThatTheClientGets()
    {
        // The rewind middleware wraps the monitor, and the test expects the client and the logged
        // ResponseBody to see the same bytes.
        await using var pipeline = new Pipeline(app => app.UseResponseRewindMiddleware().UseRequestMonitoring(), context =>
        {
            // Status 201 rather than 200, because RuleTests shows the monitor logs bodies for 201
            // but not for 200.
            context.Response.StatusCode = 201;
            return context.Response.WriteAsync("{\"id\":7}");
        });

        var created = await pipeline.SendAsync("/api/orders", "POST");

        Assert.Equal("{\"id\":7}", Body(created));
        Assert.Equal("{\"id\":7}", Property(Assert.Single(pipeline.Events), "ResponseBody"));
    }

    [Fact]
    public async Task UseSerilogEnrichmentLogging_PushesTheRequestsPropertiesIntoItsEvents()
    {
        var outletId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();
        // UseCorrelationId runs first, and the test expects the id it reads from the
        // X-Correlation-ID header to show up as XCorrelationId.
        await using var pipeline = new Pipeline(app => app.UseCorrelationId().UseSerilogEnrichmentLogging(), context =>
        {
            // Logging from inside the endpoint writes the event while the request is still
            // running, where the test expects the pushed properties to apply.
            context.RequestServices.GetRequiredService<Serilog.ILogger>().Information("inside");
            return Task.CompletedTask;
        });

        await pipeline.SendAsync($"/api/tenants/{tenantId}/outlets/{outletId}/orders", configure: context =>
            context.Request.Headers["X-Correlation-ID"] = "correlation-1");

        var logged = Assert.Single(pipeline.Events);
        // OutletId and TenantId are parsed as Guids from the path segments that follow outlets and
        // tenants.
        Assert.Equal(outletId, Property(logged, "OutletId"));
        Assert.Equal(tenantId, Property(logged, "TenantId"));
        Assert.Equal("/{**path}", Property(logged, "Endpoint"));
        Assert.Equal("correlation-1", Property(logged, "XCorrelationId"));
        // Endpoint is the catch-all route pattern; version and operating system come from
        // Pipeline's environment values, and UserId from its GetPushPropertiesAsync.
        Assert.Equal("1.2.3", Property(logged, "EnvironmentVersion"));
        Assert.Equal("TestOS", Property(logged, "EnvironmentOperatingSystem"));
        Assert.Equal("user-1", Property(logged, "UserId"));
    }

    [Fact]
    public async Task UseExcludeLogging_MarksEventsForTheKeyAndRefusesAWrongOne()
    {
        await using var pipeline = new Pipeline(app => app.UseExcludeLogging(), context =>
        {
            context.RequestServices.GetRequiredService<Serilog.ILogger>().Information("inside");
            return Task.CompletedTask;
        });

        // The header matches Pipeline's default key "secret", so the logged event is marked with
        // ExcludeLogs true.
        await pipeline.SendAsync("/api/orders", configure: context => context.Request.Headers["excludelogs"] = "secret");
        Assert.Equal(true, Property(Assert.Single(pipeline.Events), "ExcludeLogs"));

        // A key that does not match is answered with 403 and adds no event, so the count stays at
        // one.
        var refused = await pipeline.SendAsync("/api/orders", configure: context => context.Request.Headers["excludelogs"] = "wrong");
        Assert.Equal(403, refused.Response.StatusCode);
        Assert.Single(pipeline.Events);
    }

    [Fact]
    public async Task UseUpgradeRequiredMiddleware_ProposesANewerVersionOnceItIsTrusted()
    {
        await using var pipeline = UpgradePipeline();
        await SendVersionAsync(pipeline, "upgrade-job", "1.1.0", calls: 501, addresses: 21);

        var older = await SendVersionAsync(pipeline, "upgrade-job", "1.0.0");

        // A client still on 1.0.0 is then told about the trusted 1.1.0 in the UpgradeRequired
        // header.
        Assert.Equal("1.1.0", older.Response.Headers["UpgradeRequired"]);

        // Concurrent callers with no address (a Unix socket) and many versions: the versions kept stay bounded, the trusted one stays
        await Task.WhenAll(Enumerable.Range(0, 1001).Select(version => pipeline.SendAsync("/api/orders", configure: context =>
        {
            context.Request.Headers["client"] = "many-versions";
            // 1001 distinct versions from 0.0.0 to 0.0.1000 with one call each, so none of them
            // comes near either trust threshold.
            context.Request.Headers["client-version"] = $"0.0.{version}";
            context.Connection.RemoteIpAddress = null;
        })));
        // 1.0.1 is still below 1.1.0, so getting the header shows the trusted item survived the
        // flood of versions.
        Assert.Equal("1.1.0", (await SendVersionAsync(pipeline, "upgrade-job", "1.0.1")).Response.Headers["UpgradeRequired"]);
        // Reads the private static _versionItems by reflection; the cast fails if the field's type
        // ever changes.
        var versionItems = (ConcurrentDictionary<string, VersionItem>)typeof(UpgradeRequiredMiddleware)
            .GetField("_versionItems", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The upper bound of 1000 is below the 1001 distinct versions just sent, so the store must
        // have left some of them out.
        Assert.InRange(versionItems.Count, 1, 1000);
    }

    [Fact]
    public async Task UseAddHeadersMiddleware_AddsInstanceIdAndEnvironment()
    {
        await using var pipeline = new Pipeline(app => app.UseAddHeadersMiddleware(), _ => Task.CompletedTask);

        var response = (await pipeline.SendAsync("/api/orders")).Response;

        // Both headers must match Pipeline's own values: its per-instance id and its default
        // Development name.
        Assert.Equal(pipeline.InstanceId.ToString(), response.Headers["InstanceId"]);
        Assert.Equal("Development", response.Headers["Environment"]);
    }

    [Fact]
    public async Task ExposeHeadersMiddleware_AddsItsNamesWithoutRepeats()
    {
        await using var pipeline = new Pipeline(app =>
        {
            // An earlier middleware sets two names first, to check that existing names are kept in
            // their order ahead of the middleware's own.
            app.Use((context, next) =>
            {
                context.Response.Headers["Access-Control-Expose-Headers"] = "X-Custom,Date";
                return next(context);
            });
            app.UseMiddleware<ExposeHeadersMiddleware>();
        }, _ => Task.CompletedTask);

        var response = (await pipeline.SendAsync("/api/orders")).Response;

        // The middleware's four names follow the existing ones, joined by commas with no spaces.
        Assert.Equal("X-Custom,Date,Deprecation,Deprecation-Sunset,X-Correlation-Id,Api-Supported-Versions",
            response.Headers["Access-Control-Expose-Headers"]);
    }

    [Fact]
    public async Task UseDisposeRequestServicesMiddleware_DisposesTheContextCacheWithinTheRequest()
    {
        var disposedInPipeline = false;
        await using var pipeline = new Pipeline(app =>
        {
            // This middleware wraps the dispose middleware, so the check after next still runs
            // inside the request.
            app.Use(async (context, next) =>
            {
                // The cast holds because Pipeline registers FakeContextCache as the scoped
                // IContextCache.
                var cache = (FakeContextCache)context.RequestServices.GetRequiredService<IContextCache>();
                await next(context);
                // Reading the flag before the request's service scope ends means a true value can
                // only come from the dispose middleware.
                disposedInPipeline = cache.Disposed;
            });
            app.UseDisposeRequestServicesMiddleware();
        }, _ => Task.CompletedTask);

        await pipeline.SendAsync("/api/orders");

        Assert.True(disposedInPipeline);
    }

    [Fact]
    public void GetErrorCode_ComesFromTheThreeTypesThatCarryOne()
    {
        Assert.Equal(ErrorCode, ExceptionHandlerHelper.GetErrorCode(new BadRequestException("m", ErrorCode)));
        Assert.Equal(ErrorCode, ExceptionHandlerHelper.GetErrorCode(new NotFoundException("m", ErrorCode)));
        Assert.Equal(ErrorCode, ExceptionHandlerHelper.GetErrorCode(new PrintException("m", ErrorCode)));
        // RequestException carries a status but no error code, so GetErrorCode gives null for it.
        Assert.Null(ExceptionHandlerHelper.GetErrorCode(new RequestException("m", HttpStatusCode.Conflict)));
    }

    /// <summary>
    /// A new server with only the UpgradeRequired middleware and an empty endpoint; the
    /// middleware's static version store is still shared with earlier pipelines.
    /// </summary>
    internal static Pipeline UpgradePipeline() => new(app => app.UseUpgradeRequiredMiddleware(), _ => Task.CompletedTask);

    internal static async Task<HttpContext> SendVersionAsync(Pipeline pipeline, string client, string version, int calls = 1, int addresses = 1)
    {
        HttpContext last = null;
        for (var call = 0; call < calls; call++)
        {
            last = await pipeline.SendAsync("/api/orders", configure: context =>
            {
                context.Request.Headers["client"] = client;
                context.Request.Headers["client-version"] = version;
                context.Connection.RemoteIpAddress = IPAddress.Parse($"10.0.0.{call % addresses + 1}");
            });
        }
        // The context of the last call, or null when calls is zero.
        return last;
    }
}
