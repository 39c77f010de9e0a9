/*
 * Adds a fixed set of header names to the response's Access-Control-Expose-Headers list before the
 * request continues, keeping any names already there.
 */
using Microsoft.AspNetCore.Http;

namespace Weltetor.Wildcat.Middlewares;

public class ExposeHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public ExposeHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }
        
    public async Task Invoke(HttpContext context)
    {
        Handle(context);
        await _next.Invoke(context);
    }

    private void Handle(HttpContext context)
    {
        var expose = new List<string>();
        expose.Add("Deprecation");
        expose.Add("Deprecation-Sunset");
        expose.Add("X-Correlation-Id");
        expose.Add("Api-Supported-Versions");
        expose.Add("Date");

        var existing = new List<string>();
        if (context.Response.Headers.ContainsKey("Access-Control-Expose-Headers"))
        {
            // The existing value is split on commas with entries trimmed, so "Date, Foo" becomes
            // ["Date", "Foo"]. Date is then not added twice, and the result is
            // "Date,Foo,Deprecation,Deprecation-Sunset,X-Correlation-Id,Api-Supported-Versions".
            existing = ((string)context.Response.Headers["Access-Control-Expose-Headers"]).Split(',', StringSplitOptions.TrimEntries).ToList();
        }

        foreach (var header in expose)
        {
            // This duplicate check is case-sensitive.
            if (!existing.Contains(header))
            {
                existing.Add(header);
            }
        }
        
        context.Response.Headers["Access-Control-Expose-Headers"] = string.Join(",", existing);
    }
}
