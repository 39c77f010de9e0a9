/*
 * An exception that pairs its message with an HTTP status code and an optional response object,
 * both read-only once constructed.
 */
using System.Net;

namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions
{
    public class RequestException : Exception
    {
        public RequestException(string message, HttpStatusCode responseCode, object responseObject = null) : base(message)
        {
            ResponseCode = responseCode;
            ResponseObject = responseObject;
        }

        public HttpStatusCode ResponseCode { get; }
        public object ResponseObject { get; }
    }
}
