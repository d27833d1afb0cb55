/*
 * Defines the messages for downloading a step's dependencies into the cache. A command asks for a
 * list of dependency identities to be downloaded under a cache policy. Two events report the
 * outcome, one for failure and one for success. Both events carry the process and step execution
 * ids and the package and Git resource memento lists, and the failure event also carries a known
 * execution error.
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
/// Implementing ISideEffect and the NServiceBus ICommand makes this a command rather than an event,
/// and the id interfaces expose the process and step ids that tie it to its execution.
/// </summary>
public class DownloadDependenciesToOctopusCacheSideEffect : ISideEffect, ICommand, IHaveProcessExecutionId, IHaveStepExecutionId
{
    public DownloadDependenciesToOctopusCacheSideEffect(
        List<DependencyIdentityDto> dependencyIdentities,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CorrelationId correlationId,
        ModellingExecutionId? modellingExecutionId,
        PackageCachePolicyDto packageCachePolicy)
    {
        DependencyIdentities = dependencyIdentities;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        CorrelationId = correlationId;
        ModellingExecutionId = modellingExecutionId;
        PackageCachePolicy = packageCachePolicy;
    }

    /// <summary>
    /// DependencyIdentities and PackageCachePolicy have setters while the ids are get-only, so only
    /// these two can be replaced after construction.
    /// </summary>
    public List<DependencyIdentityDto> DependencyIdentities { get; set; }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }

    public CorrelationId CorrelationId { get; }
    public ModellingExecutionId? ModellingExecutionId { get; }
    public PackageCachePolicyDto PackageCachePolicy { get; set; }
}

/// <summary>
/// The failure and success events share the same ids and memento lists, so anything reading
/// mementos can treat both outcomes alike and differ only in the error.
/// </summary>
[MessageContract]
public class DownloadDependenciesToOctopusCacheFailedEvent : IEvent, IHaveStepExecutionId, IHaveProcessExecutionId
{
    public DownloadDependenciesToOctopusCacheFailedEvent(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        KnownExecutionErrorDto exception,
        List<PackageMementoItemDto> packageMemento,
        List<GitResourceMementoItemDto> gitResourceMemento)
    {
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        Exception = exception;
        PackageMemento = packageMemento;
        GitResourceMemento = gitResourceMemento;
    }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }
    /// <summary>
    /// Exception holds a KnownExecutionErrorDto, which is a transfer object and not a .NET
    /// exception, so it can travel inside the message.
    /// </summary>
    public KnownExecutionErrorDto Exception { get; }

    public List<PackageMementoItemDto> PackageMemento { get; }
    public List<GitResourceMementoItemDto> GitResourceMemento { get; }
}

[MessageContract]
public class DownloadDependenciesToOctopusCacheSucceededEvent : IEvent, IHaveStepExecutionId, IHaveProcessExecutionId
{
    public DownloadDependenciesToOctopusCacheSucceededEvent(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        List<PackageMementoItemDto> packageMemento,
        List<GitResourceMementoItemDto> gitResourceMemento)
    {
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        PackageMemento = packageMemento;
        GitResourceMemento = gitResourceMemento;
    }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }

    public List<PackageMementoItemDto> PackageMemento { get; }
    public List<GitResourceMementoItemDto> GitResourceMemento { get; }
}
