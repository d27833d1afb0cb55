/*
 * Registers the use of a package that has been staged on a deployment target, and records the
 * artifact data that later steps need. The methods come in two pairs. The plain pair appends data
 * objects to lists the caller supplies. The "Frozen" pair writes straight into an
 * AcquiredArtifactMap instead. Every method requires the package to be a StagedPackage and throws
 * otherwise. All of them share the machine and task id captured by the primary constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

/// <summary>
/// The machine supplies the endpoint that is checked and the id and name that are recorded, and
/// taskId is passed to every RegisterPackageUse call.
/// </summary>
public class AcquireMachinePackageRegistrationTask(ExecutionsMachine machine, ServerTaskId taskId)
{
    /// <summary>
    /// Returns without recording anything when the calamariOnDeploymentTarget flag is false, the
    /// endpoint is an offline drop, or the remote path is missing. Otherwise it appends a
    /// registration entry and then awaits RegisterPackageUse.
    /// </summary>
    public async Task RegisterPackageAfterStaging(
        ITaskLog deploymentTargetTaskLog,
        List<PackageRegistrationData> packageRegistrationData,
        IVersionedPackage versionedPackage,
        bool calamariOnDeploymentTarget,
        IPackageAcquisitionService registerPackages,
        CancellationToken cancellationToken)
    {
        // The `as` cast yields null both for other package types and for a null argument, so both
        // cases end in the same exception.
        var stagedPackage = versionedPackage as StagedPackage;
        if (stagedPackage is null)
            throw new System.Exception("Can't register a package that hasn't been staged");

        // The guard is checked after the staging check, so an unstaged package throws even when
        // the flag is false.
        if (!calamariOnDeploymentTarget)
        {
            return;
        }

        if (machine.Endpoint is ExecutionsOfflineDropEndpoint)
        {
            // Don't bother registering usage of packages on offline packages, as they are running on a different machine, so cleanup task will run elsewhere
            return;
        }

        // With a null or empty remote path there is nothing to register, so the list entry and the
        // registration call always happen together or not at all.
        if (string.IsNullOrEmpty(stagedPackage.FullPathOnRemoteMachine))
        {
            return;
        }

        // The entry is added before the await, so it stays in the caller's list even if
        // RegisterPackageUse throws or is cancelled.
        packageRegistrationData.Add(new PackageRegistrationData(stagedPackage, machine.Id));

        await registerPackages.RegisterPackageUse(stagedPackage.PackageId, stagedPackage.Version, stagedPackage.FullPathOnRemoteMachine, taskId, deploymentTargetTaskLog, cancellationToken);
    }

    /// <summary>
    /// Follows the same guards as RegisterPackageAfterStaging, but marks the package in the map
    /// instead of appending to a list.
    /// </summary>
    public async Task RegisterPackageAfterStagingFrozen(ITaskLog deploymentTargetTaskLog, AcquiredArtifactMap acquiredArtifactMap, IVersionedPackage versionedPackage, bool calamariOnDeploymentTarget, IPackageAcquisitionService registerPackages, CancellationToken cancellationToken)
    {
        var stagedPackage = versionedPackage as StagedPackage;
        if (stagedPackage is null)
            throw new System.Exception("Can't register a package that hasn't been staged");

        if (!calamariOnDeploymentTarget)
        {
            return;
        }

        if (machine.Endpoint is ExecutionsOfflineDropEndpoint)
        {
            // Don't bother registering usage of packages on offline packages, as they are running on a different machine, so cleanup task will run elsewhere
            return;
        }

        if (string.IsNullOrEmpty(stagedPackage.FullPathOnRemoteMachine))
        {
            return;
        }

        // The package is marked for releasing before registration is awaited, so a failed
        // registration still leaves the mark in the map.
        acquiredArtifactMap.RequiresReleasing(stagedPackage, machine.Id);

        await registerPackages.RegisterPackageUse(stagedPackage.PackageId, stagedPackage.Version, stagedPackage.FullPathOnRemoteMachine, taskId, deploymentTargetTaskLog, cancellationToken);
    }

    /// <summary>
    /// Has no endpoint or flag guards, so it records artifacts for offline-drop machines as well.
    /// </summary>
    public void UpdateAcquiredArtifactAfterRegistrationFrozen(IVersionedPackage versionedPackage, AcquiredArtifactMap acquiredArtifactMap, Dictionary<string, Octopus.Variables.PropertyValue> additionalVariables, ICollection<ActionPackageReferenceName> actionPackageReferences, IEnumerable<ExecutionDeploymentTargetId> executionDeploymentTargetIds, ILogger? logger = null, ModellingExecutionId? executionId = null)
    {
        var stagedPackage = versionedPackage as StagedPackage;
        if (stagedPackage is null)
            throw new System.Exception("Can't register a package that hasn't been staged");

        // Materialised once, so the id sequence is enumerated a single time and the same list
        // instance goes to every Set call.
        var executionTargetList = executionDeploymentTargetIds.Select(id => id.Value).ToList();
        // Makes one Set call per reference, and an empty collection leaves the map untouched. For
        // example, two references give two Set calls with the same staged package and machine.
        foreach (var actionPackageReferenceName in actionPackageReferences)
        {
            acquiredArtifactMap.Set(actionPackageReferenceName, stagedPackage, machine.Id, executionTargetList, additionalVariables, logger, executionId, machine.Name);
        }
    }

    public void UpdateAcquiredArtifactAfterRegistration(IVersionedPackage versionedPackage, List<PackageArtifactSetData> packageArtifactSetData, Dictionary<string, Octopus.Variables.PropertyValue> additionalVariables, ICollection<ActionPackageReferenceName> actionPackageReferences, IEnumerable<ExecutionDeploymentTargetId> executionDeploymentTargetIds, ILogger? logger = null, ModellingExecutionId? executionId = null)
    {
        var stagedPackage = versionedPackage as StagedPackage;
        if (stagedPackage is null)
            throw new System.Exception("Can't register a package that hasn't been staged");

        var executionTargetList = executionDeploymentTargetIds.Select(id => id.Value).ToList();

        // Unlike the Frozen variant, this adds a single entry that carries the whole reference
        // collection rather than one entry per reference.
        packageArtifactSetData.Add(new PackageArtifactSetData(stagedPackage, machine.Id, executionTargetList, additionalVariables, actionPackageReferences, executionId, machine.Name));
    }
}
