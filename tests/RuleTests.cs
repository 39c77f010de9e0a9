/*
 * Tests the decisions the middlewares rest on: which status each exception maps to, how error
 * bodies are shaped, when production hides them, what level and fields the request monitor logs,
 * and when UpgradeRequired trusts a version. Most tests run a Pipeline with one or two middlewares
 * and an endpoint that throws or writes a chosen reply; a few call ExceptionHandlerHelper or
 * VersionItem directly. The UpgradeRequired cases use client names no other test uses, because the
 * middleware's version store is static and outlives each pipeline.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Middlewares.Constants;
using Weltetor.Wildcat.Middlewares.Extensions;
using Weltetor.Wildcat.Middlewares.Helpers;
using Xunit;
using static Weltetor.Wildcat.Middlewares.Tests.MiddlewareTests;
using static Weltetor.Wildcat.Middlewares.Tests.Pipeline;
using DomainHttpContext = Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts.HttpContext;

namespace Weltetor.Wildcat.Middlewares.Tests;

/// <summary>
/// The rules, branches and error paths that the middlewares rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Each exception paired with the status expected from UseExceptions: RequestException keeps
    /// its own code (Conflict is 409), TaskCanceledException is an OperationCanceledException and
    /// expects 499, and a type with no mapping expects 500.
    /// </summary>
    public static TheoryData<Exception, int> StatusCodes => new()
    {
        { new BadRequestException("m"), 400 },
        { new ValidationException("m"), 400 },
        { new RequestException("m", HttpStatusCode.Conflict), 409 },
        { new LockedException("m", Guid.NewGuid(), typeof(string), TimeSpan.FromSeconds(30)), 423 },
        { new UnauthorizedException("m"), 401 },
        { new ForbiddenException("m"), 403 },
        { new NotFoundException("m"), 404 },
        { new NotFoundException<string>("m"), 404 },
        { new TaskCanceledException(), 499 },
        { new InvalidOperationException(), 500 },
    };

    [Theory]
    [MemberData(nameof(StatusCodes))]
    public async Task GetHttpStatusCode_MapsEachTypeAndLetsTheHandlerOverrideIt(Exception exception, int expected)
    {
        // The endpoint throws the same exception instance on every request.
        await using var pipeline = new Pipeline(app => app.UseExceptions(), _ => throw exception);
        Assert.Equal(expected, (await pipeline.SendAsync("/api/orders")).Response.StatusCode);

        // Once the handler's GetStatusCode returns a value, that value overrides the mapped status
        // for every exception type.
        pipeline.StatusCode = 418;
        Assert.Equal(418, (await pipeline.SendAsync("/api/orders")).Response.StatusCode);
    }

    [Fact]
    public void GetResult_ShapesRequestAndLockedExceptions()
    {
        var objectId = Guid.NewGuid();
        // RequestException's response object is written as Data; LockedException gives ObjectId,
        // ObjectType and TimeOut.
        var request = JObject.Parse(ExceptionHandlerHelper.GetResult(new RequestException("Upstream failed", HttpStatusCode.BadGateway, new { Reason = "down" })));
        var locked = JObject.Parse(ExceptionHandlerHelper.GetResult(new LockedException("m", objectId, typeof(string), TimeSpan.FromSeconds(30))));

        Assert.Equal("Upstream failed", (string)request["Message"]);
        Assert.Equal("down", (string)request["Data"]["Reason"]);
        Assert.Equal(objectId, (Guid)locked["ObjectId"]);
        // The type is written by its short name, and the timeout as TimeSpan text, so 30 seconds
        // gives 00:00:30.
        Assert.Equal("String", (string)locked["ObjectType"]);
        Assert.Equal("00:00:30", (string)locked["TimeOut"]);
    }

    /// <summary>
    /// In production a 500 is sent with an empty body, while a 400 still gets its JSON, with null
    /// code and data when none were given.
    /// </summary>
    [Theory]
    [InlineData("/boom", 500, "")]
    [InlineData("/bad", 400, "{\"Message\":\"Bad order\",\"ErrorCode\":null,\"AdditionalData\":null}")]
    public async Task ExceptionHandlerMiddleware_InProductionSendsNoBodyFor5xx(string path, int status, string body)
    {
        await using var pipeline = new Pipeline(app => app.UseExceptions(), context =>
            throw (context.Request.Path == "/bad" ? new BadRequestException("Bad order") : new InvalidOperationException("boom")));
        // Lower case still counts as production, because IsProduction ignores case.
        pipeline.EnvironmentName = "production";

        var response = await pipeline.SendAsync(path);

        Assert.Equal(status, response.Response.StatusCode);
        Assert.Equal(body, Body(response));
    }

    /// <summary>
    /// Monitoring wraps the exception middleware, and the test expects the last and highest event
    /// level to be Warning when the handler calls the exception handleable and Error otherwise.
    /// </summary>
    [Theory]
    [InlineData(true, LogEventLevel.Warning)]
    [InlineData(false, LogEventLevel.Error)]
    public async Task ExceptionHandlerMiddleware_TheHandlersHandleableExceptionIsAWarning(bool handleable, LogEventLevel level)
    {
        await using var pipeline = new Pipeline(app => app.UseRequestMonitoring().UseExceptions(), _ => throw new InvalidOperationException("boom"));
        pipeline.Handleable = handleable;

        await pipeline.SendAsync("/api/orders");

        Assert.Equal(level, pipeline.Events.Max(e => e.Level));
        Assert.Equal(level, pipeline.Events.Last().Level);
    }

    /// <summary>
    /// The status picks the level: 2xx gives Verbose, 404 Warning and 500 Error, while 401 and 429
    /// log nothing; bodies and query string appear for 201, 404 and 500 but not for 200.
    /// </summary>
    [Theory]
    [InlineData(200, LogEventLevel.Verbose, false)]
    [InlineData(201, LogEventLevel.Verbose, true)]
    [InlineData(404, LogEventLevel.Warning, true)]
    [InlineData(500, LogEventLevel.Error, true)]
    [InlineData(401, null, false)]
    [InlineData(429, null, false)]
    public async Task RequestMonitoring_LevelAndBodiesFollowTheStatus(int status, LogEventLevel? level, bool bodies)
    {
        await using var pipeline = new Pipeline(app => app.UseResponseRewindMiddleware().UseRequestMonitoring(), context =>
        {
            context.Response.StatusCode = status;
            return context.Response.WriteAsync("reply");
        });

        // A POST with both a query and a JSON body, so both request fields can be checked.
        await pipeline.SendAsync("/api/orders?page=2", "POST", "{\"name\":\"soup\"}");

        Assert.Equal(level, pipeline.Events.SingleOrDefault()?.Level);
        if (level != null)
        {
            var logged = pipeline.Events.Single();
            // When bodies are left out, the properties are absent, so Property gives null.
            Assert.Equal(bodies ? "{\"name\":\"soup\"}" : null, Property(logged, "RequestBody"));
            Assert.Equal(bodies ? "?page=2" : null, Property(logged, "RequestQueryString"));
            Assert.Equal(bodies ? "reply" : null, Property(logged, "ResponseBody"));
        }
    }

    [Fact]
    public async Task RequestMonitoring_LogsAGzipBodyDecompressed()
    {
        await using var pipeline = new Pipeline(app => app.UseResponseRewindMiddleware().UseRequestMonitoring(), async context =>
        {
            context.Response.StatusCode = 201;
            context.Response.Headers["Content-Encoding"] = "gzip";
            // leaveOpen is true so that disposing the gzip stream flushes the compressed data
            // without closing the response body.
            await using var zip = new GZipStream(context.Response.Body, CompressionMode.Compress, true);
            await zip.WriteAsync(Encoding.UTF8.GetBytes("{\"id\":7}"));
        });

        await pipeline.SendAsync("/api/orders", "POST");

        // The logged body is the decompressed JSON rather than the gzip bytes the endpoint wrote.
        Assert.Equal("{\"id\":7}", Property(Assert.Single(pipeline.Events), "ResponseBody"));
    }

    /// <summary>
    /// OPTIONS requests and paths without /api are not logged, and neither is a request whose
    /// endpoint sets SkipRequestMonitoring; /public/api/menu shows that /api need not be the first
    /// segment.
    /// </summary>
    [Theory]
    [InlineData("OPTIONS", "/api/orders", false, false)]
    [InlineData("GET", "/health", false, false)]
    [InlineData("GET", "/api/orders", true, false)]
    [InlineData("GET", "/public/api/menu", false, true)]
    public async Task RequestMonitoring_LogsOnlyApiRequestsThatDoNotOptOut(string method, string path, bool skip, bool logged)
    {
        await using var pipeline = new Pipeline(app => app.UseRequestMonitoring(), context =>
        {
            // The flag is set while the endpoint runs, so the monitor must read it after the
            // endpoint returns.
            context.Items[HttpContextItems.SkipRequestMonitoring] = skip;
            return Task.CompletedTask;
        });

        await pipeline.SendAsync(path, method);

        Assert.Equal(logged, pipeline.Events.Any());
    }

    [Fact]
    public async Task RequestMonitoring_NamesTheCaller()
    {
        var tokenId = Guid.NewGuid();
        var token = new FakeDecodedToken();
        token.Claims["email"] = "ann@example.com";
        await using var pipeline = new Pipeline(app => app.UseRequestMonitoring(), _ => Task.CompletedTask);
        // One caller with all three identities filled in, so each one's fields must appear
        // together in the same event.
        pipeline.Caller = new DomainHttpContext
        {
            DecodedToken = token,
            BasicAuthUser = new BasicAuthUser { UserName = "ann" },
            ApiToken = new ApiToken { Name = "kiosk", Id = tokenId }
        };

        await pipeline.SendAsync("/api/orders");

        var logged = Assert.Single(pipeline.Events);
        // AuthorizationEmail comes from the decoded token's email claim, and the ApiToken id is
        // logged as a Guid.
        Assert.Equal("ann@example.com", Property(logged, "AuthorizationEmail"));
        Assert.Equal("ann", Property(logged, "BasicAuthUserName"));
        Assert.Equal("kiosk", Property(logged, "ApiTokenName"));
        Assert.Equal(tokenId, Property(logged, "ApiTokenId"));
    }

    [Fact]
    public async Task ResponseRewind_SendsNoBodyFor204()
    {
        await using var pipeline = new Pipeline(app => app.UseResponseRewindMiddleware(), context =>
        {
            context.Response.StatusCode = 204;
            return context.Response.WriteAsync("ignored");
        });

        // A 204 response carries no body, so the text written by the endpoint must not reach the
        // client.
        Assert.Equal("", Body(await pipeline.SendAsync("/api/orders")));
    }

    [Fact]
    public void UseExcludeLogging_RefusesAMissingKey()
    {
        // A whitespace-only key fails LoggingOptions.IsValid, and building the pipeline is
        // expected to throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new Pipeline(app => app.UseExcludeLogging(), _ => Task.CompletedTask, " "));
    }

    [Fact]
    public void VersionItem_ParsesAVersionWithItsEnvironment()
    {
        // "1.2.3-beta.4" is split at the '-' into version 1.2.3, environment beta and environment
        // version 4.
        var item = new VersionItem("client", "1.2.3-beta.4", "10.0.0.1");
        Assert.Equal(new Version(1, 2, 3), item.Version);
        Assert.Equal("beta", item.Environment);
        Assert.Equal(4, item.EnvironmentVersion);
        // The key joins the client name and the raw version string with a '-'.
        Assert.Equal("client-1.2.3-beta.4", item.GetKey());
        // Text that does not parse as a version makes the item invalid instead of throwing.
        Assert.False(new VersionItem("client", "next", "10.0.0.1").IsValid);
    }

    /// <summary>
    /// Each row misses one threshold by one (500 calls from 21 addresses, or 501 calls from only
    /// 20), so 1.1.0 stays untrusted and the 1.0.0 caller gets no header.
    /// </summary>
    [Theory]
    [InlineData(500, 21)]
    [InlineData(501, 20)]
    public async Task UpgradeRequired_NeverProposesAVersionBelowEitherThreshold(int calls, int addresses)
    {
        // A separate client per row, because the rows share the static version store.
        var client = $"threshold-{calls}-{addresses}";
        await using var pipeline = UpgradePipeline();
        await SendVersionAsync(pipeline, client, "1.1.0", calls, addresses);

        var older = await SendVersionAsync(pipeline, client, "1.0.0");

        Assert.False(older.Response.Headers.ContainsKey("UpgradeRequired"));
    }

    [Fact]
    public async Task UpgradeRequired_ComparesVersionsWithinOneEnvironment()
    {
        await using var pipeline = UpgradePipeline();
        // 2.0.0-beta.1 crosses both thresholds and becomes trusted within the beta environment.
        await SendVersionAsync(pipeline, "environments", "2.0.0-beta.1", 501, 21);

        var release = await SendVersionAsync(pipeline, "environments", "1.0.0");
        var beta = await SendVersionAsync(pipeline, "environments", "1.0.0-beta.1");

        // A release 1.0.0 client is not offered the beta version, while a beta 1.0.0 client is, so
        // versions are compared only within one environment.
        Assert.False(release.Response.Headers.ContainsKey("UpgradeRequired"));
        Assert.Equal("2.0.0-beta.1", beta.Response.Headers["UpgradeRequired"]);
    }
}
