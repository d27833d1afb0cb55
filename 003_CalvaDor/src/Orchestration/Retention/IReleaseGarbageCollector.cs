/*
 * Decides whether a release is deleted or kept, given the environments it was deployed to and a
 * retention period, returning the reason as an out parameter.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace CalvaDor.Orchestration.Retention
{
    public interface IReleaseGarbageCollector
    {
        ReleaseRetentionVerdict Next(Release release, List<string> environmentsDeployedTo, RetentionPeriod period, out string reason);
    }
}
