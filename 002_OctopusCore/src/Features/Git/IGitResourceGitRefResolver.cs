/*
 * Add accepts delimited git resource identifiers. ResolveGitRef returns a nullable GitUnknownRef
 * for an action name, a resource name and an optional default branch.
 */
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Git
{
    public interface IGitResourceGitRefResolver
    {
        void Add(string gitResourceDelimitedIdentifier);
        GitUnknownRef? ResolveGitRef(string actionName, string gitResourceName, string? defaultBranch);
    }
}
