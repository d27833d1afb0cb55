/*
 * Exception type offering the three usual constructors (none, a message, or a message with an
 * inner exception), so callers can keep an underlying error as its cause.
 */
using System;

namespace Octopus.Core.Packages.Maven
{
    public class InvalidMavenArtifactException : Exception
    {
        public InvalidMavenArtifactException()
        {
        }

        public InvalidMavenArtifactException(string message) : base(message)
        {
        }

        public InvalidMavenArtifactException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
