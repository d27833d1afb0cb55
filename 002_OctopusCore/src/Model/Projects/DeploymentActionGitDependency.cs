/*
 * A value object that links a deployment action, by slug, to one named git dependency, with value
 * equality, hashing and deep cloning. The constructor is marked as the JSON constructor, so
 * deserialization also fills both read-only properties through it.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

[method: JsonConstructor]
public class DeploymentActionGitDependency(DeploymentActionSlug deploymentActionSlug, string gitDependencyName)
    : IEquatable<DeploymentActionGitDependency>, IDeepCloneable<DeploymentActionGitDependency>
{
    public DeploymentActionSlug DeploymentActionSlug { get; } = deploymentActionSlug;

    public DeploymentActionGitDependency DeepClone()
    {
        return new DeploymentActionGitDependency(DeploymentActionSlug, GitDependencyName);
    }

    public string GitDependencyName { get; } = gitDependencyName;

    public bool Equals(DeploymentActionGitDependency? other)
    {
        if (DeploymentActionSlug != other?.DeploymentActionSlug)
            return false;

        return GitDependencyName == other?.GitDependencyName;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so an instance of a derived type never equals a
        // base instance.
        return obj.GetType() == GetType() && Equals((DeploymentActionGitDependency) obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // The hash ignores case while Equals compares exactly; values that are equal under
            // Equals therefore still share a hash. The two parts are combined by multiplying by
            // 397 and XOR-ing, and unchecked lets the product wrap around instead of throwing.
            var hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(DeploymentActionSlug);
            hashCode = (hashCode * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(GitDependencyName);
            return hashCode;
        }
    }
}
