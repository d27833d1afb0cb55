using System.Collections.Generic;
#nullable enable
namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Resolved views expand process elements; the Steps members on IHaveSteps do not.
    /// </summary>
    public interface IHaveResolvedSteps
    {
        /// <summary>
        /// Walks the Steps and Process Elements to return the complete picture of the resolved Steps
        /// </summary>
        IReadOnlyList<DeploymentStep> GetResolvedSteps();
        /// <summary>
        /// Gets only Resolved Steps that are enabled and actions
        /// </summary>
        IEnumerable<DeploymentAction> GetAllResolvedEnabledActions();

        /// <summary>
        /// Gets only Resolved Steps and Actions
        /// </summary>
        IEnumerable<DeploymentAction> GetAllResolvedActions();
    }
}
