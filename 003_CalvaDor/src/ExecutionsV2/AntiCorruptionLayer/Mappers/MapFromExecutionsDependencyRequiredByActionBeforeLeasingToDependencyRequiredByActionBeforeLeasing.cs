/*
 * Converts an execution-side pre-leasing dependency into its orchestration counterpart, picking
 * the concrete type by pattern match and mapping the embedded identity through the package or Git
 * resource identity mapper.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsDependencyRequiredByActionBeforeLeasingToDependencyRequiredByActionBeforeLeasing
{
    public static DependencyRequiredByActionBeforeLeasing Map(ExecutionsDependencyRequiredByActionBeforeLeasing dependency)
    {
        // Read once and shared by the package and Git arms; the no-package arm does not take it.
        var requiredOnMachines = dependency.RequiredOnMachines;
        // A package requirement keeps its download-target machines and raw-scripting flag, the
        // no-package case keeps only the reference, identifier and raw-scripting flag, and Git
        // keeps only reference, identity and machines; an unrecognised subtype throws
        // NotSupportedException.
        DependencyRequiredByActionBeforeLeasing mapped = dependency switch
        {
            ExecutionsPackageRequiredByActionBeforeLeasing packageRequired => new PackageRequiredByActionBeforeLeasing(packageRequired.ActionPackageReference,
                MapFromExecutionsPackageIdentityToPackageIdentity.Map(packageRequired.PackageIdentity),
                packageRequired.MightDownloadToMachines,
                packageRequired.IsRawScripting,
                requiredOnMachines),
            ExecutionsNoPackageRequiredByActionBeforeLeasing noPackageRequired => new NoPackageRequiredByActionBeforeLeasing(noPackageRequired.ActionPackageReference,
                MapFromExecutionsPackageIdentityToPackageIdentity.Map(noPackageRequired.Identifier),
                noPackageRequired.IsRawScripting),
            ExecutionsGitResourceRequiredByActionBeforeLeasing gitRequired => new GitResourceRequiredByActionBeforeLeasing(gitRequired.ActionPackageReference,
                MapFromExecutionsGitResourceIdentityToGitResourceIdentity.Map(gitRequired.Identifier),
                requiredOnMachines),
            _ => throw new System.NotSupportedException($"Unsupported ExecutionsDependencyRequiredByActionBeforeLeasing type: {dependency.GetType().Name}")
        };

        return mapped;
    }
}
