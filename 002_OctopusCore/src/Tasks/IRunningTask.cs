/*
 * A running task combines task context, cancellation and pausing. It adds lifecycle calls: start,
 * complete, reattempt completion and mark as failed to complete. It also exposes details such as
 * name, arguments, log, optional space, elapsed time and descriptions.
 */
using System;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Tasks
{
    public interface IRunningTask : ITaskContext, ICancellable, IPausable
    {
        void Start();
        void Complete();
        void ReattemptComplete();
        void MarkAsFailedToComplete();
        string Name { get; }
        object Arguments { get; }
        ITaskLog TaskLog { get; }
        SpaceId? SpaceId { get; }
        TimeSpan Elapsed { get; }
        string Description { get; }
        string? FullDescription { get; }
        Type RootTaskControllerType { get; }
        bool FailedToComplete { get; }
        Exception FinalException { get; set; }
    }
}
