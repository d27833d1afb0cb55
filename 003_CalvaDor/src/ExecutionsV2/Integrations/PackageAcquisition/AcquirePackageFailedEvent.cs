/*
 * Defines an NServiceBus event for a single package acquisition that failed. It carries the
 * process, step and single-package ids together with the error and the acquisition task data. The
 * two id interfaces let shared code read the process and step ids without knowing this type.
 */
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using NServiceBus;
using IEvent = NServiceBus.IEvent;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;

[MessageContract]
public class AcquirePackageFailedEvent(
    ProcessExecutionId processExecutionId,
    StepExecutionId stepExecutionId,
    PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId,
    KnownExecutionErrorDto exception,
    AcquisitionTaskDataDto acquisitionTaskDataDto) : IEvent, IHaveStepExecutionId, IHaveProcessExecutionId
{
    public ProcessExecutionId ProcessExecutionId { get; } = processExecutionId;
    public StepExecutionId StepExecutionId { get; } = stepExecutionId;
    public PackageAcquisitionSinglePackageExecutionId PackageAcquisitionSinglePackageExecutionId { get; } =
        packageAcquisitionSinglePackageExecutionId;
    /// <summary>
    /// Holds the error as a KnownExecutionErrorDto rather than a System.Exception.
    /// </summary>
    public KnownExecutionErrorDto Exception { get; } = exception;
    public AcquisitionTaskDataDto AcquisitionTaskDataDto { get; private set; } = acquisitionTaskDataDto;
}
