// The example host's part: its exception policy keeps the library's defaults.
using Weltetor.Wildcat.Middlewares.Interfaces;

namespace Weltetor.Wildcat.Middlewares.Example;

public class MiddlewareExceptionHandler : IMiddlewareExceptionHandler
{
    public bool ShouldThrowOnReadRequestBodyException(Exception ex) => false;

    public bool IsHandleable(Exception ex) => false;

    public int? GetStatusCode(Exception ex) => null;
}
