using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

/// <summary>
/// Orders credentials by how specific their matching address pattern is for one repository address,
/// so a sorted list can put the most specific first.
/// </summary>
public class GitCredentialRepositoryRestrictionsComparer: IComparer<GitCredentialRepositoryRestrictions>
{
    private readonly Uri repositoryUrl;

    public GitCredentialRepositoryRestrictionsComparer(Uri repositoryUrl)
    {
        this.repositoryUrl = repositoryUrl;
    }

    /// <summary>
    /// Compares two GitCredentialRepositoryRestrictions objects to determine which is more specific
    /// based on the position of matching repository URL patterns.
    /// </summary>
    /// <param name="x">The first GitCredentialRepositoryRestrictions to compare</param>
    /// <param name="y">The second GitCredentialRepositoryRestrictions to compare</param>
    /// <returns>
    /// A signed integer that indicates whether x is less than, equal to, or greater than y:
    /// <list type="bullet">
    /// <item>Less than 0: x is less specific than y</item>
    /// <item>Equal to 0: x and y have the same specificity</item>
    /// <item>Greater than 0: x is more specific than y</item>
    /// </list>
    /// </returns>
    public int Compare(GitCredentialRepositoryRestrictions x, GitCredentialRepositoryRestrictions y)
    {

        // Nulls sort as the least specific, below any credential, so they never win a descending
        // sort.
        if (x == null && y == null)
        {
            return 0;
        }

        if (x == null)
        {
            return -1;
        }
        
        if (y == null)
        {
            return 1;
        }
        
        // Specificity is the length of the longest pattern that matches the address; a credential
        // with no matching pattern scores 0. For example, patterns of 19 and 33 characters score
        // 33.
        var longestPatternOfXMatchingRepositoryUrl = x.GetMatchingRepositories(repositoryUrl)
            .MaxBy(r => r.Value.Length)?.Value.Length ?? 0;
        var longestPatternOfYMatchingRepositoryUrl = y.GetMatchingRepositories(repositoryUrl)
            .MaxBy(r => r.Value.Length)?.Value.Length ?? 0;
        
        return longestPatternOfXMatchingRepositoryUrl.CompareTo(longestPatternOfYMatchingRepositoryUrl);
    }
}
