/*
 * Thrown when a stored Git credential's repository restrictions reject the requested URI.
 */
using System;

namespace Octopus.Core.Git.Authentication;

public class InvalidGitCredentialException : Exception
{
    public InvalidGitCredentialException(string message) : base(message)
    {
    }
}
