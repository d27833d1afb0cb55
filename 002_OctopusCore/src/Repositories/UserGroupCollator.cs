/*
 * Refreshes a user's security groups from every registered external group retriever, keyed by each
 * retriever's identity provider name. CollateForNewUser applies successful reads straight away and
 * reports whether the groups changed. UpdateExternalSecurityGroupsIfRequired first gathers and
 * logs all results, then writes only the providers whose groups differ and clears groups for
 * providers that failed. Both stamp changes with the clock's UTC time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Data;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Results;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Repositories;

public class UserGroupCollator : IUserGroupCollator
{
    readonly ILogger logger;
    readonly IEnumerable<IExternalGroupRetriever> externalGroupRetrievers;
    readonly IClock clock;

    public UserGroupCollator(ILogger logger,
        IEnumerable<IExternalGroupRetriever> externalGroupRetrievers,
        IClock clock)
    {
        this.logger = logger;
        this.externalGroupRetrievers = externalGroupRetrievers;
        this.clock = clock;
    }

    public async Task<bool> CollateForNewUser(User user, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The snapshot is taken before any retriever runs, so the final comparison can tell
        // whether anything changed.
        var initialSecurityGroups = new HashSet<SecurityGroups>(user.SecurityGroups);

        foreach (var groupRetriever in externalGroupRetrievers)
        {
            var result = groupRetriever.Read(user, cancellationToken);
            // Returning false on cancellation does not undo groups already changed by earlier
            // retrievers in this loop.
            if (cancellationToken.IsCancellationRequested)
                return false;

            if (result is ISuccessResult<ExternalGroupResult> success)
            {
                user.ChangeSecurityGroupIds(groupRetriever.IdentityProviderName, success.Value.GroupIds, clock.GetUtcTime());
            }
        }

        // True when the set of groups differs from the snapshot. Failed reads are ignored in this
        // method, so they leave existing groups untouched.
        return initialSecurityGroups.SetEquals(user.SecurityGroups) == false;
    }

    public void UpdateExternalSecurityGroupsIfRequired(User user, CancellationToken cancellationToken)
    {
        var results = new Dictionary<string, IResultFromExtension<ExternalGroupResult>>();

        foreach (var externalGroupChecker in externalGroupRetrievers)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            logger.Information("Updating external security groups via {CheckerType}...", externalGroupChecker.GetType().Name);

            var result = externalGroupChecker.Read(user, cancellationToken); 

            // A null result is skipped entirely, so the second pass leaves that provider's stored
            // groups as they are.
            if (result is not null)
            {
                if (result is ISuccessResult<ExternalGroupResult> groupResult)
                {
                    logger.Verbose("External security groups from {IdentityProviderName}: {GroupIds}",
                        externalGroupChecker.IdentityProviderName,
                        string.Join(", ", groupResult.Value.GroupIds.OrderBy(x => x)));
                }
                else
                {
                    logger.Verbose("No external security groups from {IdentityProviderName}: {ErrorString}",
                        externalGroupChecker.IdentityProviderName,
                        ((IFailureResult)result).ErrorString);
                }

                // Dictionary.Add throws if two retrievers report the same identity provider name.
                results.Add(externalGroupChecker.IdentityProviderName, result);
            }
        }
        
        // Checked again so that cancellation during the reads writes nothing. Once the second loop
        // starts, it runs to completion.
        if (cancellationToken.IsCancellationRequested)
            return;

        foreach (var (key, value) in results)
        {
            if (value is ISuccessResult<ExternalGroupResult> success)
            {
                var existingGroupIds = user.GetSecurityGroups(key);
                // Skips the write when the counts match and no new ID is missing from the existing
                // ones. With existing {a, b}, new {b, a} is skipped and new {a, c} is written. Two
                // nulls also count as equal.
                if (existingGroupIds?.Count() == success.Value.GroupIds?.Count() && success.Value.GroupIds?.Any(x => existingGroupIds?.Contains(x) == false) != true)
                    continue;

                user.ChangeSecurityGroupIds(key, success.Value.GroupIds, clock.GetUtcTime());
            }
            else
            {
                var existingGroupIds = user.GetSecurityGroups(key);
                // A failed read clears that provider's groups, but only if some are stored, so a
                // user with none gets no extra change.
                if (existingGroupIds != null)
                {
                    user.ChangeSecurityGroupIds(key, null, clock.GetUtcTime());
                }
            }
        }
    }
}
