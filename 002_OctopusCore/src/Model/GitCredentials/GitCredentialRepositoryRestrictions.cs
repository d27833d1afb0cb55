/*
 * Holds whether a credential is limited to certain repositories and which URL patterns are
 * allowed. The record is immutable. The two factory methods ensure that Enabled is true only with
 * a non-empty list and that a disabled restriction has an empty list. The private constructor is
 * marked for Newtonsoft.Json, so stored values can be read back without going through the factory
 * checks.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.GitCredentials;

public record GitCredentialRepositoryRestrictions : IDeepCloneable<GitCredentialRepositoryRestrictions>
{
    [JsonConstructor]
    GitCredentialRepositoryRestrictions(bool enabled, IReadOnlyList<RepositoryUrlPattern> allowedRepositories)
    {
        Enabled = enabled;
        AllowedRepositories = allowedRepositories;
    }

    public static GitCredentialRepositoryRestrictions CreateEnabled(IReadOnlyList<RepositoryUrlPattern> allowedRepositories)
    {
        // An enabled list with no patterns would match no repository, so it is rejected, not
        // stored.
        if (allowedRepositories.Count == 0)
        {
            throw new DomainException("Url allow list cannot be empty.");
        }
        // ToArray copies the caller's list, so later changes to that list do not affect this
        // record.
        return new GitCredentialRepositoryRestrictions(true, allowedRepositories.ToArray());
    }

    public static GitCredentialRepositoryRestrictions CreateDisabled()
    {
        return new GitCredentialRepositoryRestrictions(false, Array.Empty<RepositoryUrlPattern>());
    }

    public bool Enabled { get; private init; }

    /// <summary>
    /// The empty default keeps AllowedRepositories non-null even if the init accessor is never run.
    /// </summary>
    readonly IReadOnlyList<RepositoryUrlPattern> allowedRepositories = Array.Empty<RepositoryUrlPattern>();

    public IReadOnlyList<RepositoryUrlPattern> AllowedRepositories
    {
        get => allowedRepositories;
        private init => allowedRepositories = value;
    }

    public GitCredentialRepositoryRestrictions DeepClone()
    {
        // The with-expression copies the record and gets a new array, while the pattern objects
        // themselves stay shared with the original.
        return this with
        {
            AllowedRepositories = AllowedRepositories.ToArray(),
            Enabled = Enabled
        };
    }
}
