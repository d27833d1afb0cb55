/*
 * Exception type with the standard empty, message, and message-plus-inner-exception constructors,
 * letting a caught error be wrapped as its cause.
 */
using System;

namespace Octopus.Core.Packages.Maven
{
    public class InvalidMavenRepoException : Exception
    {
        public InvalidMavenRepoException()
        {
        }

        public InvalidMavenRepoException(string message) : base(message)
        {
        }

        public InvalidMavenRepoException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
