/*
 * Once per cluster, hands signing key rotation to the rotator, which decides whether a rotation is
 * due. The job holds no state beyond its two dependencies. Its next run time comes from a cron
 * string plus this job's offset entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.Signing;

namespace CalvaDor.ScheduledJobs.Jobs
{
    public class RotateSigningKeysJob : IOnePerClusterJob
    {
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly ISigningKeyRotator signingKeyRotator;

        public RotateSigningKeysJob(INextRunTimeCalculator nextRunTimeCalculator, ISigningKeyRotator signingKeyRotator)
        {
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.signingKeyRotator = signingKeyRotator;
        }
        public DateTimeOffset GetNextRunTime()
        {
            // We stagger it by a few minutes to avoid contention
            // ReSharper disable once StringLiteralTypo
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("* * * *", NextRunTimeCalculator.Offset.RotateSigningKeysJob);
        }

        /// <summary>
        /// The cancellation token is passed straight through, and no exception handling exists
        /// here, so any failure from the rotator propagates out of Trigger.
        /// </summary>
        public async Task Trigger(CancellationToken cancellationToken)
        {
            // Check if a rotation is required
            await signingKeyRotator.RotateIfRequired(cancellationToken);
        }
    }
}
