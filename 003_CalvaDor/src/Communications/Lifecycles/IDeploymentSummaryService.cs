/*
 * Lists deployment summaries for one release through the caller's relational transaction.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Communications.Lifecycles
{
    public interface IDeploymentSummaryService
    {
        List<DeploymentSummary> GetDeploymentSummaries(IRelationalTransaction transaction, Release release);
    }
}
