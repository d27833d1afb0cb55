using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// These members cover only direct steps; for the expanded view use IHaveResolvedSteps.
    /// </summary>
    public interface IHaveSteps
    {
        /// <summary>
        /// Gets only Steps, not ProcessElements
        /// </summary>
        IReadOnlyList<DeploymentStep> Steps { get; }

        /// <summary>
        /// Gets only Steps that are enabled and actions
        /// </summary>
        IEnumerable<DeploymentAction> AllEnabledActions { get; }

        /// <summary>
        /// Gets only Steps and Actions without expanding ProcessTemplates or following ProcessTemplateVariableSets
        /// </summary>
        IEnumerable<DeploymentAction> AllActions { get; }
        /// <summary>
        /// Steps are changed only through these methods, because Steps is read-only.
        /// </summary>
        void AddStep(DeploymentStep step);
        void AddSteps(IEnumerable<DeploymentStep> steps);
        void RemoveStep(DeploymentStep step);
        void ClearSteps();
    }
}
