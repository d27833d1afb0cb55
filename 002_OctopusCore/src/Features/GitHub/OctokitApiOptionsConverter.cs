using System;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.GitHub;

/// <summary>
/// Octokit uses this object for it's pagination. In our API and results we use traditional page size and offset for pagination.
/// This is a simple converter to go from our pagination types to Octokit.
/// </summary>
public static class OctokitApiOptionsConverter
{
    /// <summary>
    /// Skip 40 with take 20 gives StartPage 3, PageSize 20 and PageCount 1, so only one page is
    /// fetched.
    /// </summary>
    public static Octokit.ApiOptions FromSkipAndTake(int skip, int take)
    {
        // Take is checked first because it is the divisor in the checks below.
        if (take <= 0)
        {
            throw new ArgumentException("Take must be greater than zero.", nameof(take));
        }

        // Pages are aligned to take, so skip 30 with take 20 is rejected instead of being rounded.
        if (skip % take != 0)
        {
            throw new DomainException("Skip must be a multiple of the take");
        }

        return new Octokit.ApiOptions
        {
            StartPage = (skip / take) + 1,
            PageSize = take,
            PageCount = 1
        };
    }
}
