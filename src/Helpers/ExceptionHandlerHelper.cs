/*
 * Maps an exception to the parts of an HTTP error response: a JSON body, a status code and an
 * optional error code. Each method tests the exception against known domain exception types in a
 * fixed order and falls back to a generic result. An exception matching several checks therefore
 * gets the first matching branch. GetHttpStatusCode lets an optional IMiddlewareExceptionHandler
 * override the mapping before any built-in rule applies.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Middlewares.Interfaces;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.Middlewares.Helpers
{
    public static class ExceptionHandlerHelper
    {
        /// <summary>
        /// When the settings are null, JsonConvert uses its default settings, so the property names
        /// of the anonymous types below become the JSON keys.
        /// </summary>
        public static string GetResult(Exception exception, JsonSerializerSettings jsonSerializerSettings = null)
        {
            if (exception is BadRequestException badRequestException)
            {
                var badExceptionResult = new {
                    badRequestException.Message,
                    badRequestException.ErrorCode,
                    badRequestException.AdditionalData
                };
                return JsonConvert.SerializeObject(badExceptionResult, jsonSerializerSettings);
            }
            // The response object carried by the exception is exposed under the key Data.
            if (exception is RequestException requestException)
            {
                var reqExceptionResult = new {
                    requestException.Message,
                    Data = requestException.ResponseObject
                };
                return JsonConvert.SerializeObject(reqExceptionResult, jsonSerializerSettings);
            }
            if (exception is LockedException lockedException)
            {
                // The locked body has no Message, only the object id, the short name of the
                // object's type and the timeout.
                var lockedExceptionResult = new {
                    lockedException.ObjectId,
                    ObjectType = lockedException.ObjectType.Name,
                    TimeOut = lockedException.Timeout 
                };
                return JsonConvert.SerializeObject(lockedExceptionResult, jsonSerializerSettings);
            }
            if (exception is NotFoundException notFoundException)
            {
                var notFoundExceptionResult = new
                {
                    notFoundException.Message,
                    notFoundException.ErrorCode
                };
                return JsonConvert.SerializeObject(notFoundExceptionResult, jsonSerializerSettings);
            }
            // Any exception not matched above gets a body holding only its Message.
            var internalExceptionResult = new
            {
                exception.Message
            };
            return JsonConvert.SerializeObject(internalExceptionResult, jsonSerializerSettings);
        }

        public static int GetHttpStatusCode(Exception ex, IMiddlewareExceptionHandler middlewareExceptionHandler = null)
        {
            // A non-null code from the handler wins over every rule below, while a null handler or
            // a null result falls through.
            var httpStatusCode = middlewareExceptionHandler?.GetStatusCode(ex);
            if (httpStatusCode != null)
                return httpStatusCode.Value;

            if (ex is BadRequestException || ex is ValidationException)
                return StatusCodes.Status400BadRequest;

            // A RequestException yields whatever response code it carries rather than a fixed
            // status.
            if (ex is RequestException requestException)
                return (int) requestException.ResponseCode;


            if (ex is LockedException)
                return StatusCodes.Status423Locked;

            if (ex is UnauthorizedException)
                return StatusCodes.Status401Unauthorized;
            
            if (ex is ForbiddenException)
                return StatusCodes.Status403Forbidden;
            
            // The generic check also catches closed NotFoundException<T> instances that are not
            // NotFoundException; a non-generic subclass of NotFoundException<T> does not match it.
            if (ex is NotFoundException || 
                (ex.GetType().IsGenericType && ex.GetType().GetGenericTypeDefinition() == typeof(NotFoundException<>)))
                return StatusCodes.Status404NotFound;
            
            // A cancellation, as judged by IsCancel, maps to 499, the code for a client that
            // closed the request.
            if (ex.IsCancel())
                return StatusCodes.Status499ClientClosedRequest;

            return StatusCodes.Status500InternalServerError;
        }

        public static Guid? GetErrorCode(Exception ex)
        {
            // Only these three types yield an error code; all other exceptions, including a
            // NotFoundException<T> that is not a NotFoundException, return null.
            switch (ex)
            {
                case BadRequestException badRequestException:
                    return badRequestException.ErrorCode;
                case NotFoundException notFoundException:
                    return notFoundException.ErrorCode;
                case PrintException printException:
                    return printException.ErrorCode;
                default:
                    return null;
            }
        }
    }
}
