/*
 * Coordinates the jobs that run on every node. It exposes them as a read-only list, and Run
 * returns a DateTimeOffset to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IOnEveryNodeJobCoordinator
{
    public IReadOnlyList<JobDefinition> Jobs { get; }

    Task<DateTimeOffset> Run(CancellationToken cancellationToken);
}
