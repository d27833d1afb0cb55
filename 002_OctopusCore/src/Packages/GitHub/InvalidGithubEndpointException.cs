/*
 * Declares an exception type for invalid GitHub endpoints, whose constructors pass the message and
 * inner exception through to Exception.
 */
using System;

namespace Octopus.Core.Packages.GitHub
{
    public class InvalidGithubEndpointException : Exception
    {
        public InvalidGithubEndpointException()
        {
        }

        public InvalidGithubEndpointException(string message) : base(message)
        {
        }

        public InvalidGithubEndpointException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
