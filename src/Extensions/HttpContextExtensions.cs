/*
 * Extension methods that read an HttpContext's request body, query string and response body as
 * text. Both body readers return an empty string for a null context or an HTTP/2 request. They
 * turn failures into a descriptive message string instead of throwing, except that the request
 * reader asks the supplied IMiddlewareExceptionHandler whether to rethrow. The response reader
 * rewinds the response body to position zero, so the response stream must be seekable and already
 * written. A gzip Content-Encoding routes it through DecompressGzipBodyAsync.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Weltetor.Wildcat.Middlewares.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Weltetor.Wildcat.Middlewares.Extensions
{
    public static class HttpContextExtensions
    {
        public static async Task<string> GetRequestBodyAsync(this HttpContext context, IMiddlewareExceptionHandler middlewareExceptionHandler)
        {
            try
            {
                if (context == null)
                    return string.Empty;
                if (context.Request.Protocol == "HTTP/2")
                    return string.Empty;

                // Rewinding only when seekable means a body that was already read is copied from
                // its start, while a non-seekable body is copied from wherever it currently
                // stands.
                if (context.Request.Body.CanSeek)
                    context.Request.Body.Seek(0, SeekOrigin.Begin);

                var requestBodyStream = new MemoryStream();
                // The MemoryStream copy is seekable, and the copy is cancelled if the client
                // aborts, with that exception reaching the catch below.
                await context.Request.Body.CopyToAsync(requestBodyStream, context.RequestAborted);

                using var reader = new StreamReader(requestBodyStream);
                if (requestBodyStream.CanSeek)
                    requestBodyStream.Seek(0, SeekOrigin.Begin);

                if (!requestBodyStream.CanRead)
                    return string.Empty;

                return await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                // When the handler declines to rethrow, the text returned in place of the body
                // looks like "Failed to get request body with IOException: ...".
                if (middlewareExceptionHandler.ShouldThrowOnReadRequestBodyException(ex))
                {
                    throw;
                }
                return $"Failed to get request body with {ex.GetType().Name}: {ex.Message}";
            }
        }

        public static string GetRequestQueryString(this HttpContext context)
        {
            // QueryString.Value includes the leading '?' when a query string is present.
            return context.Request.QueryString.Value;
        }
        
        public static async Task<string> GetResponseBodyAsync(this HttpContext context)
        {
            try
            {
                if (context == null)
                    return string.Empty;
                if (context.Request.Protocol == "HTTP/2")
                    return string.Empty;
                
                // Setting Position throws on a non-seekable stream, and the catch then returns the
                // failure message.
                context.Response.Body.Position = 0;
               
                // This matches only the exact single header value gzip; any other encoding is read
                // as plain text.
                if (context.Response.Headers["Content-Encoding"] == "gzip")
                {
                    return await DecompressGzipBodyAsync(context.Response.Body);
                }
                // The reader is not disposed, so the response body stream is not closed by it.
                var reader = new StreamReader(context.Response.Body);
                return await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                return $"Failed to get response body with {ex.GetType().Name}: {ex.Message}";
            }
          
        }
        
        static async Task<string> DecompressGzipBodyAsync(Stream body)
        {
            // Passing leaveOpen as true keeps the response body open after the GZipStream is
            // disposed.
            using var zip = new GZipStream(body, CompressionMode.Decompress, true);
            var decompressedStream = new MemoryStream();
            // The buffer is sized to the compressed length, e.g. a 500-byte body is decompressed
            // in chunks of up to 500 bytes; a zero-length body gives an empty buffer, so the first
            // Read returns 0 and the result is empty.
            var buffer = new byte[body.Length];
            int numRead;
            
            // Reading continues until Read returns 0, which marks the end of the decompressed
            // data.
            do {
                numRead = zip.Read(buffer, 0, buffer.Length);
                if (numRead != 0)
                {
                    decompressedStream.Write(buffer, 0, numRead);
                }
            } while (numRead > 0);

            var result = string.Empty;
            using var reader = new StreamReader(decompressedStream);
            
            if(decompressedStream.CanSeek)
                decompressedStream.Seek(0, SeekOrigin.Begin);
            
            if(decompressedStream.CanRead)
                result = await reader.ReadToEndAsync();
            
            return result;
        }
    }
}
