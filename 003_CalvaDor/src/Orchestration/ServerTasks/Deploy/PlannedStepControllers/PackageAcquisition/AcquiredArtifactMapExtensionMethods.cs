/*
 * Replays recorded AcquisitionTaskData into an AcquiredArtifactMap in three passes. The first pass
 * sets references to stored packages, or variables alone, for each action package reference. The
 * second marks staged packages on machines as needing release. The third sets each downloaded
 * staged package under every action package reference that uses it.
 */
using CalvaDor.ExecutionsV2.Model.Planning;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public static class AcquiredArtifactMapExtensionMethods
{
    public static void ApplyAcquisitionTaskData(this AcquiredArtifactMap acquiredArtifactMap, AcquisitionTaskData taskData, ILogger logger)
    {
        // references to existing Packages in CFS with AdditionalVariables
        foreach (var saveReference in taskData.AcquiredArtifactMapPackageData)
        {
            // Each variable-data entry gets its own Set call, so a saved reference with no entries
            // adds nothing to the map.
            foreach (var acquiredArtifactMapPackageVariableData in saveReference.AcquiredArtifactMapPackageVariableData)
            {
                // The Set overload depends on whether a stored package exists. Without one, only
                // the additional variables are recorded under the reference name.
                if (saveReference.StoredPackage != null)
                {
                    acquiredArtifactMap.Set(acquiredArtifactMapPackageVariableData.ActionPackageReferenceName, saveReference.StoredPackage, acquiredArtifactMapPackageVariableData.AdditionalVariables);
                }
                else
                {
                    acquiredArtifactMap.Set(acquiredArtifactMapPackageVariableData.ActionPackageReferenceName, acquiredArtifactMapPackageVariableData.AdditionalVariables);
                }
            }
        }

        foreach (var packageRegistrationData in taskData.PackageRegistrationData)
        {
            // This records a release obligation per registration. Two registrations for the same
            // package on two machines give two calls.
            acquiredArtifactMap.RequiresReleasing(packageRegistrationData.StagedPackage, packageRegistrationData.MachineId);
        }

        // package downloaded by PackageAcquirer
        foreach (var packageArtifactSetData in taskData.PackageArtifactSetData)
        {
            // One staged package fans out to every reference it lists. For example, two references
            // in ActionPackageReferences produce two Set calls that share the same package,
            // machine and target ids.
            foreach (var actionPackageReferenceName in packageArtifactSetData.ActionPackageReferences)
            {
                acquiredArtifactMap.Set(actionPackageReferenceName, packageArtifactSetData.StagedPackage, packageArtifactSetData.MachineId, packageArtifactSetData.DeploymentTargetIds, packageArtifactSetData.AdditionalVariables, logger, packageArtifactSetData.ExecutionId, packageArtifactSetData.MachineName);
            }
        }
    }
}
