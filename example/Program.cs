/*
 * Builds the example web host. It registers a console Serilog logger, correlation ids, the
 * LoggingOptions section and the host's own services, then joins the library's middlewares in a
 * fixed order ahead of two order endpoints. Orders live in an in-memory concurrent dictionary
 * keyed by order id, so they are lost when the process ends. A post without a name throws
 * BadRequestException, and a get for an unknown order, or for one stored under another outlet,
 * throws NotFoundException; both are left to UseExceptions, which runs earlier in the pipeline.
 */
using System.Collections.Concurrent;
using CorrelationId;
using CorrelationId.DependencyInjection;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.ContextCache;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Weltetor.Wildcat.Middlewares;
using Weltetor.Wildcat.Middlewares.Example;
using Weltetor.Wildcat.Middlewares.Extensions;
using Weltetor.Wildcat.Middlewares.Interfaces;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Serilog.ILogger>(new LoggerConfiguration()
    .MinimumLevel.Verbose()
    .Enrich.FromLogContext()
    .WriteTo.Console(outputTemplate: "[{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}")
    .CreateLogger());
builder.Services.AddDefaultCorrelationId();
// The tests expect UseExcludeLogging to throw when ExcludeLogsKey is blank, so this section must
// set a key.
builder.Services.Configure<LoggingOptions>(builder.Configuration.GetSection("LoggingOptions"));
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IEnvironmentService, EnvironmentService>();
builder.Services.AddScoped<IContextCache, ContextCache>();
builder.Services.AddScoped<IHttpContextService, HttpContextService>();
builder.Services.AddSingleton<IMiddlewareExceptionHandler, MiddlewareExceptionHandler>();
builder.Services.AddScoped<ISerilogEnrichment, SerilogEnrichment>();
builder.Services.AddResponseCompression();

var app = builder.Build();
app.UseCorrelationId();
app.UseSerilogEnrichmentLogging();
app.UseExcludeLogging();
app.UseResponseRewindMiddleware();
app.UseRequestMonitoring();
app.UseExceptions();
app.UseAddHeadersMiddleware();
app.UseMiddleware<ExposeHeadersMiddleware>();
app.UseUpgradeRequiredMiddleware();
app.UseDisposeRequestServicesMiddleware();
app.UseResponseCompression();
app.Use((context, next) =>
{
    // Lets the request body stream be read again from its start.
    context.Request.EnableBuffering();
    return next(context);
});

var orders = new ConcurrentDictionary<Guid, Order>();
app.MapPost("/api/outlets/{outletId:guid}/orders", (Guid outletId, OrderRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Name))
    {
        throw new BadRequestException("An order needs a name.", Guid.NewGuid());
    }
    var order = new Order(Guid.NewGuid(), outletId, request.Name);
    orders[order.Id] = order;
    return Results.Created($"/api/outlets/{outletId}/orders/{order.Id}", order);
});
// An order stored under a different outlet is answered as not found too, just like an unknown id.
app.MapGet("/api/outlets/{outletId:guid}/orders/{id:guid}", (Guid outletId, Guid id) =>
    orders.TryGetValue(id, out var order) && order.OutletId == outletId
        ? Results.Ok(order)
        : throw new NotFoundException($"Order {id} was not found."));

app.Run();

record Order(Guid Id, Guid OutletId, string Name);

record OrderRequest(string Name);
