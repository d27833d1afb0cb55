/*
 * Wraps a read-only, indexable list of deployment summaries.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Lifecycles
{
    public interface IUnrestrictedDeploymentSummaries
    {
        IReadOnlyList<DeploymentSummary> UnrestrictedSummaries { get; }
    }
}
