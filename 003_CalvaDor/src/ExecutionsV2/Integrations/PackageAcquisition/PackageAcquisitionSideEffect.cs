/*
 * Defines the command that asks for one package to be acquired and the event that reports that the
 * acquisition succeeded. The command carries the acquisition task plan and the correlation id of
 * the planned task plan next to its own correlation id. It also carries the process, step and
 * single-package execution ids, the cache policy and the package and Git resource memento lists.
 * The success event repeats the process, step and single-package ids and adds the acquired task
 * data.
 */
using Octopus.ServiceBus.Abstractions;
using ICommand = NServiceBus.ICommand;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;

/// <summary>
/// Like the download command, this is an NServiceBus command and a side effect, and its id
/// interfaces expose the process and step ids.
/// </summary>
public class AcquirePackageSideEffect : ISideEffect, ICommand, IHaveProcessExecutionId, IHaveStepExecutionId
{
    public AcquirePackageSideEffect(
        AcquisitionTaskPlanDto acquisitionTaskPlanDto,
        CorrelationId plannedAcquisitionTaskPlanCorrelationId,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CorrelationId correlationId, ModellingExecutionId? modellingExecutionId,
        PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId,
        PackageCachePolicyDto packageCachePolicy,
        List<PackageMementoItemDto> packageMemento,
        List<GitResourceMementoItemDto> gitResourceMemento)
    {
        AcquisitionTaskPlanDto = acquisitionTaskPlanDto;
        // Two correlation ids are kept apart: this one belongs to the planned task plan, while
        // CorrelationId belongs to this command.
        PlannedAcquisitionTaskPlanCorrelationId = plannedAcquisitionTaskPlanCorrelationId;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        CorrelationId = correlationId;
        ModellingExecutionId = modellingExecutionId;
        PackageAcquisitionSinglePackageExecutionId = packageAcquisitionSinglePackageExecutionId;
        PackageCachePolicy = packageCachePolicy;
        PackageMemento = packageMemento;
        GitResourceMemento = gitResourceMemento;
    }

    public AcquisitionTaskPlanDto AcquisitionTaskPlanDto { get; set; }

    public CorrelationId PlannedAcquisitionTaskPlanCorrelationId { get; }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }

    public CorrelationId CorrelationId { get; }
    public ModellingExecutionId? ModellingExecutionId { get; }
    /// <summary>
    /// The same single-package execution id appears on the success event, which is what links a
    /// reported result back to this command.
    /// </summary>
    public PackageAcquisitionSinglePackageExecutionId PackageAcquisitionSinglePackageExecutionId { get; }
    public PackageCachePolicyDto PackageCachePolicy { get; set; }

    /// <summary>
    /// The memento lists and the plan have setters, unlike the ids, so they can be replaced after
    /// the command is built.
    /// </summary>
    public List<PackageMementoItemDto> PackageMemento { get; set; }
    public List<GitResourceMementoItemDto> GitResourceMemento { get; set; }
}

/// <summary>
/// The success event carries no memento lists, only the ids and the task data.
/// </summary>
[MessageContract]
public class AcquirePackagesSuccessfulEvent : IEvent, IHaveStepExecutionId, IHaveProcessExecutionId
{
    public AcquirePackagesSuccessfulEvent(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId,
        AcquisitionTaskDataDto acquisitionTaskDataDto)
    {
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        PackageAcquisitionSinglePackageExecutionId = packageAcquisitionSinglePackageExecutionId;
        AcquisitionTaskDataDto = acquisitionTaskDataDto;
    }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }
    public PackageAcquisitionSinglePackageExecutionId PackageAcquisitionSinglePackageExecutionId { get; }
    public AcquisitionTaskDataDto AcquisitionTaskDataDto { get; }
}
