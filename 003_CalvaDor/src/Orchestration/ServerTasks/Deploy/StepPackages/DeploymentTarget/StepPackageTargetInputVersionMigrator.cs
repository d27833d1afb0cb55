/*
 * Brings a deployment target's stored inputs up to the major version that a step's action handler
 * needs. It acts only for a step package handler that has a target type and a versioned target
 * identifier, running against a step package endpoint. If the majors match, nothing is done; if
 * the required major is older, the deployment fails. If it is newer, the inputs are read from the
 * action's variables and migrated, and the new inputs and version are written into the target
 * manifest, scoped to this target's machine.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Model.Variables;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Serialization.Json;
using Octopus.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget
{
    public class StepPackageTargetInputVersionMigrator : IStepPackageTargetInputVersionMigrator
    {
        private readonly IStepPackageInputsMigrator inputMigrator;
        public StepPackageTargetInputVersionMigrator(IStepPackageInputsMigrator inputMigrator)
        {
            this.inputMigrator = inputMigrator;
        }

        public async Task UpdateInputsToRequiredVersion(
            Octopus.Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget deploymentTarget,
            IActionHandler handler,
            TargetManifest targetManifest,
            IActionAndTargetScopedVariables variables,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Any other handler or endpoint, a null target, or a missing identifier or version
            // leaves the inputs untouched, and the method returns.
            if (handler is StepPackageStepActionHandler stepPackageHandler
                && deploymentTarget?.Endpoint is ExecutionsStepPackageEndpoint endpoint
                && stepPackageHandler.DeploymentTargetType != Extensibility.Sashimi.Server.Contracts.DeploymentTargetType.None
                && stepPackageHandler.DeploymentTargetIdentifier != null
                && stepPackageHandler.DeploymentTargetIdentifier.Version != null)
            {
                // Only major versions are compared, after the endpoint's version string is parsed
                // as a semantic version. For example, target 1.4.0 against required major 1
                // returns at once.
                var targetVersion = VersionFactory.CreateSemanticVersion(endpoint.StepPackageVersion);
                var requiredVersion = stepPackageHandler.DeploymentTargetIdentifier.Version.Major;
                if (requiredVersion == targetVersion.Major)
                {
                    return;
                }

                // Example: target 3.0.0 with required major 2 cannot be migrated downward, so the
                // deployment fails with a message asking to upgrade the step.
                if (requiredVersion < targetVersion.Major)
                {
                    throw new KnownDeploymentFailureException(
                        $"Step '{stepPackageHandler.Name}' of type '{stepPackageHandler.Id} v{stepPackageHandler.Version}' " +
                        $"requires target of type '{stepPackageHandler.DeploymentTargetType.Id} v{requiredVersion}.*.*', " +
                        $"but target '{deploymentTarget.Name}' is '{endpoint.StepPackageId} v{endpoint.StepPackageVersion}'. " +
                        "Please upgrade your process to use a newer step version.");
                }

                // Reaching here means the required major is greater, as with target 1.4.0 needing
                // 2. The current inputs are read from the variable and parsed as a JSON object.
                var currentInputs = new StepPackageInputs(JObject.Parse(variables.GetRaw("Octopus.StepPackages.DeploymentTargetInputs")));
                // The migrator gets the target type id, the endpoint's full current version and
                // the required major. It returns the migrated inputs together with their resulting
                // version.
                var migratedResult = await inputMigrator.Migrate(stepPackageHandler.DeploymentTargetType.Id, endpoint.StepPackageVersion, requiredVersion, currentInputs, cancellationToken);
                var serializedInputs = StepPackagesSerialization.SerializeInputs((JObject)migratedResult.Inputs.Value);

                // Both declarations are scoped to this target's machine id, and AddOrReplace puts
                // the migrated inputs into the manifest's variable collection for this target.
                targetManifest.VariableCollection.AddOrReplace(
                    new VariableDeclaration(
                        "Octopus.StepPackages.DeploymentTargetInputs",
                        new PropertyValue(serializedInputs),
                        new ScopeSpecification(ScopeField.Machine, new ScopeValue(deploymentTarget.Id))));
                // The version written is the one the migrator reports, not requiredVersion itself.
                targetManifest.VariableCollection.AddOrReplace(
                    new VariableDeclaration(
                        "Octopus.StepPackages.DeploymentTargetVersion",
                        new PropertyValue(migratedResult.Version),
                        new ScopeSpecification(ScopeField.Machine, new ScopeValue(deploymentTarget.Id))));
            }
        }
    }
}
