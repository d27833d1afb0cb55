/*
 * Converts an execution-side dependency required by an action into the orchestration model,
 * choosing package or Git resource by type and identifier, and copying the required machines into
 * a new list.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsDependencyRequiredByActionToDependencyRequiredByAction
{
    public static DependencyRequiredByAction Map(ExecutionsDependencyRequiredByAction dependency)
    {
        // Materialised before the switch, so the list is built even when the switch then throws.
        var requiredOnMachines = dependency.RequiredOnMachines.ToList();
        // Each arm also needs its Identifier to be the matching identity type; a package
        // requirement with a non-package identifier fails the when guard and reaches the throwing
        // arm like an unknown subtype.
        DependencyRequiredByAction mapped = dependency switch
        {
            ExecutionsPackageRequiredByAction packageRequired when packageRequired.Identifier is ExecutionsPackageIdentity packageIdentity =>
                new PackageRequiredByAction(packageRequired.ActionPackageReference,
                    MapFromExecutionsPackageIdentityToPackageIdentity.Map(packageIdentity),
                    packageRequired.DownloadOnDeploymentTarget,
                    packageRequired.IsRequiredOnServer,
                    packageRequired.IsRawScripting,
                    requiredOnMachines),
            ExecutionsGitResourceRequiredByAction gitRequired when gitRequired.Identifier is ExecutionsGitResourceIdentity gitIdentity => new GitResourceRequiredByAction(gitRequired.ActionPackageReference, MapFromExecutionsGitResourceIdentityToGitResourceIdentity.Map(gitIdentity), gitRequired.IsRequiredOnServer, requiredOnMachines),
            _ => throw new System.NotSupportedException($"Unsupported ExecutionsDependencyRequiredByAction type: {dependency.GetType().Name}")
        };

        return mapped;
    }
}
