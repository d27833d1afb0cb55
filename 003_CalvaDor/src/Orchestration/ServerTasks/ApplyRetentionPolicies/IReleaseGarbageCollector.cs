/*
 * Returns a keep-or-delete verdict for a release, given the environments it was deployed to and
 * its retention policy, and gives the reason through an out string.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public interface IReleaseGarbageCollector
{
    ReleaseRetentionVerdict Next(Release release, List<string> environmentsDeployedTo, ReleaseRetentionPolicy period, out string reason);
}

public enum ReleaseRetentionVerdict
{
    Delete,
    Keep
}
