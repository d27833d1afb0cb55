/*
 * Carries the HTTP status of a failed request; the message is "Server returned NotFound:", a
 * newline, then the body.
 */
using System;
using System.Net;

namespace Octopus.Core.Util.WebClient
{
    public class StatusCodeException : Exception
    {
        public readonly HttpStatusCode StatusCode;

        public StatusCodeException(HttpStatusCode statusCode, string content) : base($"Server returned {statusCode}:{Environment.NewLine}{content}")
        {
            StatusCode = statusCode;
        }
    }
}
