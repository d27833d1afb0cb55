/*
 * Coordinates the jobs that run once per cluster, held in a Dictionary keyed by string rather than
 * in the read-only list the every-node coordinator uses. Run returns a DateTimeOffset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IOnePerClusterJobCoordinator
{
    public Dictionary<string, JobDefinition> Jobs { get; }

    Task<DateTimeOffset> Run(CancellationToken cancellationToken);
}
