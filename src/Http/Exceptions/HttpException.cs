/*
 * Turns a non-2xx HTTP status into an exception type, keeping the status code and the response
 * body. Create picks a subclass for the statuses callers tell apart and falls back to the base
 * class for any other code. Each subclass fixes its own status code, so catching a subclass tells
 * the caller the status. Because every subclass derives from HttpException, catch blocks for
 * subclasses must come before one for HttpException.
 */
using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// An HTTP answer outside 2xx. The body is kept, since some error answers carry a JSON contract.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }

        /// <summary>
        /// Null when the caller had no body to pass.
        /// </summary>
        public string Body { get; }

        /// <summary>
        /// The exception type that stands for the status.
        /// </summary>
        public static HttpException Create(int statusCode, string message, string body)
        {
            // For example, 403 has no subclass and gives a plain HttpException with StatusCode
            // 403. A 303 redirect is also raised as an exception here.
            return statusCode switch
            {
                303 => new HttpSeeOtherException(message, body),
                401 => new HttpUnauthorizedException(message, body),
                402 => new HttpLicenseException(message, body),
                404 => new HttpNotFoundException(message, body),
                405 => new HttpNotAllowedException(message, body),
                406 => new HttpNotAcceptableException(message, body),
                412 => new HttpPreconditionFailedException(message, body),
                500 => new HttpInternalServerError(message, body),
                _ => new HttpException(statusCode, message, body)
            };
        }
    }

    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string message, string body) : base(303, message, body)
        {
        }
    }

    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body) : base(401, message, body)
        {
        }
    }

    /// <summary>
    /// 402: the controller's user licence limit is reached.
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(402, message, body)
        {
        }
    }

    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) : base(404, message, body)
        {
        }
    }

    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string message, string body) : base(405, message, body)
        {
        }
    }

    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : base(406, message, body)
        {
        }
    }

    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(412, message, body)
        {
        }
    }

    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body) : base(500, message, body)
        {
        }
    }
}
