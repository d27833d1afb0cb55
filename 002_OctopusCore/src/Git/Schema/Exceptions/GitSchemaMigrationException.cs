/*
 * Domain errors for Git schema migration. One carries a single message with an optional inner
 * exception; the other passes a list of messages and an optional title to the aggregate base.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Git.Schema.Exceptions
{
    public class GitSchemaMigrationException : DomainException
    {
        public GitSchemaMigrationException(string message) : base(message) { }
        public GitSchemaMigrationException(string message, Exception inner) : base(message, inner) { }
    }

    public class AggregateGitSchemaMigrationException : AggregateDomainException
    {
        public AggregateGitSchemaMigrationException(string[] messages, string? errorMessageTitle = null) : base(messages, errorMessageTitle)
        {
        }
    }
}
