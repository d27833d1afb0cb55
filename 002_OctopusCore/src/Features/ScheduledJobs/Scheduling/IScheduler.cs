/*
 * Controls a scheduler's lifecycle through Start, Stop and IsRunning, and looks up its job
 * definitions, either all of them or one by name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IScheduler
{
    bool IsRunning { get; }
    void Start();
    void Stop();
    IReadOnlyList<JobDefinition> AllJobs();
    JobDefinition GetJob(string name);
}
