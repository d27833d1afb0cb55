/*
 * Converts an orchestration DependencyRequiredByActionBeforeLeasing into its worker-leasing
 * Executions counterpart. The runtime subtype (package, no-package or Git resource) picks the
 * target type, and the identities go through the Executions identity mappers.
 */
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDependencyRequiredByActionBeforeLeasingToExecutionsDependencyRequiredByActionBeforeLeasing
{
    public static ExecutionsDependencyRequiredByActionBeforeLeasing Map(DependencyRequiredByActionBeforeLeasing dependency)
    {
        // RequiredOnMachines is copied into a list once, before the switch. The package and Git
        // resource arms use it; the no-package arm does not. The copy is made even when the
        // subtype then throws.
        var requiredOnMachines = dependency.RequiredOnMachines.ToList();

        // Only the package arm passes MightDownloadToMachines. Only the two package-style arms
        // pass IsRawScripting. The no-package arm maps its Identifier with the package identity
        // mapper.
        return dependency switch
        {
            PackageRequiredByActionBeforeLeasing package => new ExecutionsPackageRequiredByActionBeforeLeasing(package.ActionPackageReference, MapFromPackageIdentityToExecutionsPackageIdentity.Map(package.PackageIdentity), package.MightDownloadToMachines, package.IsRawScripting, requiredOnMachines),
            NoPackageRequiredByActionBeforeLeasing noPackage => new ExecutionsNoPackageRequiredByActionBeforeLeasing(noPackage.ActionPackageReference, MapFromPackageIdentityToExecutionsPackageIdentity.Map(noPackage.Identifier), noPackage.IsRawScripting),
            GitResourceRequiredByActionBeforeLeasing gitResource => new ExecutionsGitResourceRequiredByActionBeforeLeasing(gitResource.ActionPackageReference, MapFromGitResourceIdentityToExecutionsGitResourceIdentity.Map(gitResource.Identifier), requiredOnMachines),
            _ => throw new NotSupportedException($"Unsupported DependencyRequiredByActionBeforeLeasing type: {dependency.GetType().Name}")
        };
    }
}
