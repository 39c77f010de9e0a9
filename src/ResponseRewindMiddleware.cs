/*
 * For requests other than HTTP/2, buffers the whole response body in memory while the rest of the
 * pipeline runs, then copies it to the real body stream. HTTP/2 requests pass straight through.
 */
using Microsoft.AspNetCore.Http;

namespace Weltetor.Wildcat.Middlewares;

public class ResponseRewindMiddleware
{
    private readonly RequestDelegate _next;

    public ResponseRewindMiddleware(RequestDelegate next)
    {
        _next = next;
    }
        
    public async Task Invoke(HttpContext context)
    {
        if (context.Request.Protocol == "HTTP/2")
        {
            await _next.Invoke(context);
            return;
        }

        var originalBody = context.Response.Body;
        try
        {
            using (var memStream = new MemoryStream())
            {
                context.Response.Body = memStream;
                await _next.Invoke(context);

                if (context.Response.StatusCode == StatusCodes.Status204NoContent)
                {
                    // A 204 response has its buffered bytes discarded instead of copied.
                    return;
                }

                memStream.Position = 0;
                await memStream.CopyToAsync(originalBody);
            }
        }
        finally
        {
            // Restoring in finally puts the real stream back even when downstream throws.
            context.Response.Body = originalBody;
        }
    }
}
