namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Orchestrates the registration of a StepPackage via the IStepPackageActionHandlerRegistry
    /// Processes and doesn't presist anything
    /// Instead the registry makes available:
    ///  - an CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler and
    ///  - Octopus.Core.Orchestration.DeploymentActionDefinitions - one for a step and one for a deployment target health check if the package is a deployment target check package
    ///  which are later picked up via the core's IServiceProvider at runtime calls to resolve them from property injection and statically respectively
    ///
    /// </summary>
    public interface IStepPackageRegistrar
    {
        /// <summary>
        /// Takes only a token. Results surface through the registry, not through a return value.
        /// </summary>
        Task RegisterStepPackages(CancellationToken token);
    }
}
