using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Represents an CalvaDor component that is entirely responsible for registering IStepPackages. It is
    /// expected to be a singleton. Its purpose is to examine IStepPackages and
    ///  - to statically register control the core's IServiceProvider's core IList of IActionHandler
    ///  >> in the future this should be an CalvaDor implementation detail. Core should know nothing about server action handlers.
    ///  - to dynamically create Octopus.Core.Orchestration.DeploymentActionsDefinition and register them into the core's OrchestrationLibraries in the core's IServiceProvider
    /// </summary>
    public interface IStepPackageActionHandlerRegistry
    {
        /// All registered IActionHandler
        IEnumerable<IVersionedActionHandler> ActionHandlers { get; }

        /// <summary>
        /// Any dynamically created DeploymentActionDefinitions that were added via the call to AddStep or AddHealthCheck
        /// </summary>
        IEnumerable<IDeploymentActionDefinition> DeploymentActionDefinitions { get; }

        /// <summary>
        /// Registers the step package with Octopus.Core feature-set.
        ///    It's not expected that a caller will need the IActionHandler returned, but it is.
        ///
        /// The CalvaDor specializes the implementation such that call such that it will
        ///     * also CalvaDor feature-set with the returned IActionHandler.
        /// </summary>
        IActionHandler AddStep(DeploymentStepStepPackage stepPackage);

        /// <summary>
        /// Registers the step package with Octopus.Core feature-set.
        ///     It's not expected that a caller will need the IActionHandler returned, but it is.
        /// The CalvaDor specializes the implementation such that call such that it will also
        ///     * also CalvaDor feature-set with the returned IActionHandler.
        /// </summary>
        IActionHandler AddHealthCheck(DeploymentTargetStepPackage stepPackage);
    }

}
