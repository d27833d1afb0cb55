/*
 * Runs one job definition and returns its outcome as a JobRunResult, passing cancellation through.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IJobRunner
{
    Task<JobRunResult> Run(JobDefinition definition, CancellationToken cancellationToken);
}
