/*
 * Turns an execution-side dependency identity into the matching core identity by dispatching on
 * its runtime type to the container package, package or Git resource mapper.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsDependencyIdentityToDependencyIdentity
{
    /// <summary>
    /// Null in gives null out; the attribute tells nullable analysis that a non-null argument
    /// yields a non-null result.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("executionsDependencyIdentity")]
    public static DependencyIdentity? Map(ExecutionsDependencyIdentity? executionsDependencyIdentity)
    {
        if (executionsDependencyIdentity is null)
        {
            return null;
        }

        // Arms are tried top to bottom; any other subtype throws NotSupportedException naming its
        // type.
        DependencyIdentity identity = executionsDependencyIdentity switch
        {
            ExecutionsContainerPackageIdentity containerPackage => MapFromExecutionsContainerPackageIdentityToContainerPackageIdentity.Map(containerPackage),
            ExecutionsPackageIdentity package => MapFromExecutionsPackageIdentityToPackageIdentity.Map(package),
            ExecutionsGitResourceIdentity git => MapFromExecutionsGitResourceIdentityToGitResourceIdentity.Map(git),
            _ => throw new System.NotSupportedException($"Unsupported ExecutionsDependencyIdentity type: {executionsDependencyIdentity.GetType().Name}")
        };

        return identity;
    }
}
