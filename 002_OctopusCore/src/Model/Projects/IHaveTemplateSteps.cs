using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A process whose steps the process template step converter reads, to find the existing step or
    /// action a submitted resource updates.
    /// </summary>
    public interface IHaveTemplateSteps
    {
        IReadOnlyList<DeploymentStep> Steps { get; }

        IEnumerable<DeploymentAction> AllActions { get; }
    }
}
