/*
 * Handles a change to the retention policy cron expression. It computes the job's next run time
 * from the new expression, then loads the singleton schedule configuration, records that time on
 * it and saves it in a single transaction.
 */
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Configuration.Events;
using Octopus.Core.Model.Schedules;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration.Rules.WhenRetentionPolicyCronExpressionIsChanged;

class ScheduleNextRunForRetentionPolicyJob(INextRunTimeCalculator nextRunTimeCalculator, IRawRelationalStore rawStore) : IHandleDomainEvent<RetentionPolicyCronExpressionChangedDomainEvent>
{
    readonly INextRunTimeCalculator nextRunTimeCalculator = nextRunTimeCalculator;
    readonly IRawRelationalStore rawStore = rawStore;

    public async Task Handle(RetentionPolicyCronExpressionChangedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        // The time is computed before the transaction opens, so the transaction covers only the
        // load, update and commit.
        var nextRunTime = ScheduleConfiguration.CalculateNextRunTimeForRetentionPolicyJob(domainEvent.Model.CronExpression, nextRunTimeCalculator);

        using var trn = await rawStore.BeginTransactionAsync(nameof(ScheduleNextRunForRetentionPolicyJob), cancellationToken);

        var scheduleConfiguration = trn.LoadRequired<ScheduleConfiguration>(ScheduleConfiguration.SingletonId);
        scheduleConfiguration.ScheduleNextRunForRetentionPolicyJob(nextRunTime);

        // Nothing is written until CommitAsync, and the using statement disposes the transaction
        // when the handler exits.
        trn.Update(scheduleConfiguration);

        await trn.CommitAsync(cancellationToken);
    }
}
