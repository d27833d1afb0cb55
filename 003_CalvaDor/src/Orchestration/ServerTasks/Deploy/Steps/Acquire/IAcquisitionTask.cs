/*
 * Declares one package acquisition task. It has an asynchronous Acquire that may return no package
 * and a way to name the dependency the task needs. Its register and update steps each come in a
 * Frozen form, which takes an AcquiredArtifactMap, and a plain form, which takes a list of data
 * records.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public interface IAcquisitionTask
{
    /// <summary>
    /// The return type is nullable, but the register and update methods take a non-nullable
    /// IVersionedPackage, so a null result is not meant to be passed on to them.
    /// </summary>
    Task<IVersionedPackage?> Acquire(List<AcquiredArtifactMapPackageData> acquiredArtifactMapPackageData, ITaskLog stepTaskLog, ITaskLog deploymentTargetTaskLog, CancellationToken cancellationToken);
    DependencyIdentity? DetermineDependencyRequiredByPackageAcquisitionTask();
    Task RegisterPackageAfterStagingFrozen(ITaskLog deploymentTargetTaskLog, AcquiredArtifactMap acquiredArtifactMap, IVersionedPackage versionedPackage, CancellationToken cancellationToken);
    Task RegisterPackageAfterStaging(ITaskLog deploymentTargetTaskLog, List<PackageRegistrationData> packageRegistrationData, IVersionedPackage versionedPackage, CancellationToken cancellationToken);
    /// <summary>
    /// In both update forms, the optional ModellingExecutionId defaults to null when omitted.
    /// </summary>
    Task UpdateAcquiredArtifactAfterRegistrationFrozen(IVersionedPackage versionedPackage, ITaskLog deploymentTargetTaskLog, AcquiredArtifactMap acquiredArtifactMap, CancellationToken cancellationToken, ModellingExecutionId? executionId = null);
    Task UpdateAcquiredArtifactAfterRegistration(IVersionedPackage versionedPackage, ITaskLog deploymentTargetTaskLog, List<PackageArtifactSetData> packageArtifactSetData, CancellationToken cancellationToken, ModellingExecutionId? executionId = null);
}
