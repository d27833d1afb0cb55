/*
 * Converts a commit author into a LibGit2Sharp Signature, keeping its name and email and using the
 * supplied timestamp.
 */
using System;
using LibGit2Sharp;
using Octopus.Git.Repositories;

namespace Octopus.Core.Extensions;

internal static class CommitAuthorExtensionMethods
{
    public static Signature ToLibGit2SharpSignature(this CommitAuthor signature, DateTimeOffset when)
    {
        return new Signature(signature.Name, signature.Email, when);
    }
}
