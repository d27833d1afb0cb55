/*
 * Builds the set of deployment tools an execution can use by merging a fixed, id-checked list with
 * tools made from registered step-package action handlers. The static list is validated once at
 * construction. The step-package part is rebuilt from the registry on every call.
 */
using System.Linq;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class AvailableDeploymentToolsRepository : IAvailableDeploymentToolsRepository
    {
        readonly IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry;
        readonly IReadOnlyList<IDeploymentTool> staticDeploymentTools;

        public AvailableDeploymentToolsRepository(IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry, IReadOnlyList<IDeploymentTool> staticDeploymentTools)
        {
            this.stepPackageActionHandlerRegistry = stepPackageActionHandlerRegistry;
            this.staticDeploymentTools = staticDeploymentTools;

            // Groups the static tools by Id and keeps each Id seen more than once, so ids A, B, A
            // give [A]; each duplicate Id is reported once, joined with commas.
            var duplicates = this.staticDeploymentTools.GroupBy(d => d.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicates.Count > 0)
                throw new ArgumentException("Deployment tools must have a unique id. The following ids have duplicates: " + string.Join(',', duplicates));
        }

        public AvailableDeploymentTools GetAvailableDeploymentTools()
        {
            // Read from the registry on every call, so handlers registered after construction are
            // included.
            var stepPackages = stepPackageActionHandlerRegistry.ActionHandlers.Select(a => new StepPackageDeploymentTool(a.Id, a.Version)).ToList();
            // Union drops duplicates by the tools' own equality, not by Id; the uniqueness check
            // above covers only the static list.
            return new AvailableDeploymentTools(staticDeploymentTools.Union(stepPackages));
        }
    }
}
