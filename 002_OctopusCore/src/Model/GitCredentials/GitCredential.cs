/*
 * Models a named Git credential as a persisted aggregate with an id, an optional description,
 * type-specific details and an optional repository allow list. The constructor validates the name
 * through the same method used for renames. New credentials start with restrictions disabled.
 * Changes go through the methods here, because the property setters are private or protected.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using Octopus.Data.Model;

namespace Octopus.Core.Model.GitCredentials;

public abstract class GitCredential : Aggregate, IDocument<string>
{
    protected GitCredential(string id, string name, GitCredentialDetails details)
    {
        Id = id;
        // Calling ChangeName here means a blank name fails at construction, not just on rename;
        // the MemberNotNull attribute tells the compiler Name is set.
        ChangeName(name);
        Details = details;
        RepositoryRestrictions = GitCredentialRepositoryRestrictions.CreateDisabled();
    }

    public string Id { get; private set; }
    public string Name { get; private set; }
    public string? Description { get; protected set; }
    public GitCredentialDetails Details { get; private set; }
    public GitCredentialRepositoryRestrictions RepositoryRestrictions { get; protected set; }

    [MemberNotNull(nameof(Name))]
    public void ChangeName(string name)
    {
        Ensure.IsNotNullOrWhitespace(name, nameof(Name));
        // Only the trimmed name is stored, so " repo-cred " becomes "repo-cred".
        Name = name.Trim();
    }

    public void ChangeDescription(string? description)
    {
        // The 10240-character limit equals the Description column's maximum length in the entity
        // configuration.
        Description = description.TrimAndVerifyLengthLessThan(10240);
    }

    public void ChangeDetails(GitCredentialDetails details)
    {
        Details = details;
    }

    public void DisableRepositoryRestrictions()
    {
        RepositoryRestrictions = GitCredentialRepositoryRestrictions.CreateDisabled();
    }

    public void EnableRepositoryRestrictions(IReadOnlyList<RepositoryUrlPattern> allowedRepositories)
    {
        RepositoryRestrictions = GitCredentialRepositoryRestrictions.CreateEnabled(allowedRepositories);
    }
}
