/*
 * Asynchronously loads retention policies as a read-only list of lifecycle scopes that the
 * retention policy applicator uses.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Lifecycles;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public interface IRetentionPolicyLoader
{
    Task<IReadOnlyList<RetentionPolicyApplicator.LifecycleScope>> LoadRetentionPolicies(CancellationToken cancellationToken);
}
