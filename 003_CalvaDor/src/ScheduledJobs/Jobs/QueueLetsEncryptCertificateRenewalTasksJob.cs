/*
 * Every 27 hours, checks the stored Let's Encrypt configuration and queues a certificate renewal
 * server task when the certificate expires in under 21 days. Trigger creates a task log under a
 * fixed correlation id and writes each decision to it. It then runs the check inside a unit of
 * work, and in a finally block disposes the writer held for that id. The checks stop at the first
 * of three conditions: integration disabled, no recorded expiry date, or expiry still 21 or more
 * days away. A task is added, and the ServerTaskQueue pulsed, only when none of them holds.
 */
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Logging;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

public class QueueLetsEncryptCertificateRenewalTasksJob : IOnePerClusterJob, IRunnableJob
{
    readonly IClock clock;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly ITaskLogFactory taskLogFactory;

    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IFileBasedWriterLock fileBasedWriterLock;

    public QueueLetsEncryptCertificateRenewalTasksJob(
        IClock clock,
        IBlockingThreadCoordinator blockingThreadCoordinator,
        IServerTaskFactory serverTaskFactory,
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IFileBasedWriterLock fileBasedWriterLock)
    {
        this.clock = clock;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.taskLogFactory = taskLogFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.fileBasedWriterLock = fileBasedWriterLock;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // 27 hours is not a whole number of days, so the run time moves by three hours each cycle.
        // For example, 09:00 is followed by 12:00 the next day, so over eight runs the check falls
        // at every three-hour point of the day.
        return clock.GetLocalTime().AddHours(27);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var taskLog = taskLogFactory.Create(LogCorrelationId);

        try
        {
            await QueueLetsEncryptCertificateRenewalTask(cancellationToken, taskLog);
        }
        finally
        {
            // The writer for LogCorrelationId is disposed even if loading the configuration or
            // adding the task throws, so each run releases the writer that Create opened under the
            // same id.
            fileBasedWriterLock.DisposeExistingWriter(LogCorrelationId);
        }
    }

    async Task QueueLetsEncryptCertificateRenewalTask(CancellationToken cancellationToken, ITaskLog taskLog)
    {
        var triggeredTask = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<ServerTask, string>, bool>(
            async (queryExecutor, serverTaskDocumentStore, ct) =>
            {
                var config = await queryExecutor.LoadRequiredAsync<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId, ct);

                if (!config.Enabled)
                {
                    taskLog.Verbose("Let's Encrypt integration has been disabled on this CalvaDor. Nothing to do.");
                    return false;
                }

                if (!config.CertificateExpiryDate.HasValue)
                {
                    taskLog.Verbose("Let's Encrypt integration has been never successfully setup a certificate on this CalvaDor. Nothing to do.");
                    return false;
                }

                // The expiry is compared with UTC now plus 21 days, and equality counts as not yet
                // due. With 30 days left the job does nothing; with exactly 21 days left it does
                // nothing; with 20 days left it queues a renewal.
                if (config.CertificateExpiryDate.Value >= clock.GetUtcTime().AddDays(21))
                {
                    taskLog.Verbose("The Octopus Portal certificate expires on " + config.CertificateExpiryDate.Value.ToString("R") + ". Nothing to do (we will renew it when it gets to 21 days away).");
                    return false;
                }

                taskLog.Verbose("The Octopus Portal certificate expires on " + config.CertificateExpiryDate.Value.ToString("R") + ". Kicking off a task to renew it.");

                var task = await serverTaskFactory.RenewLetsEncryptCertificate(config, ct);
                // Unlike the other scheduled jobs, this add is not wrapped in WithoutAuditing, so
                // it goes through the store's normal auditing path.
                await serverTaskDocumentStore.Add(task, ct);

                return true;
            },
            cancellationToken, nameof(QueueLetsEncryptCertificateRenewalTask));

        if (triggeredTask)
        {
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }

    /// <summary>
    /// The id is static, so every run writes to the same task log, and Create and
    /// DisposeExistingWriter in Trigger always refer to the same writer.
    /// </summary>
    static readonly CorrelationId LogCorrelationId = "ScheduledTasks_LetsEncryptCertificateExpiryCheck".ToCorrelationId();
}
