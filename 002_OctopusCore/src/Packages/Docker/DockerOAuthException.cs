/*
 * An exception for registry authentication and request failures that can carry the failing HTTP
 * response.
 */
using System;
using System.Net.Http;

namespace Octopus.Core.Packages.Docker
{
    public class DockerOAuthException : Exception
    {
        public DockerOAuthException(string message, HttpResponseMessage responseMessage) : base(message)
        {
            ResponseMessage = responseMessage;
        }

        public DockerOAuthException(string message) : base(message)
        {
        }

        /// <summary>
        /// Null when the message-only constructor is used, as with token and Link header failures.
        /// </summary>
        public HttpResponseMessage ResponseMessage { get; }
    }
}
