/*
 * Declares hooks that decide rethrowing of request-body read errors, which exceptions are
 * handleable, and status-code overrides.
 */
using System;

namespace Weltetor.Wildcat.Middlewares.Interfaces
{
    public interface IMiddlewareExceptionHandler
    {
        bool ShouldThrowOnReadRequestBodyException(Exception ex);
        bool IsHandleable(Exception ex);
        int? GetStatusCode(Exception ex);
    }
}
