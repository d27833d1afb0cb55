/*
 * Checks whether the Let's Encrypt certificate needs renewing and, if so, queues a
 * ConfigureLetsEncrypt server task. Inside a log block tagged with a fixed correlation id and one
 * transaction, it loads the singleton LetsEncryptConfiguration. It stops with a verbose log
 * message when the integration is disabled, when no expiry date is recorded, or when expiry is 21
 * or more days away. Otherwise it inserts the renewal task, commits, and pulses ServerTaskQueue.
 */
using System;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.LetsEncrypt;
using Octopus.Shared.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Schedules
{
    public class LetsEncryptCertificateExpiryCheck : IScheduledTask
    {
        private const string LogCorrelationId = "ScheduledTasks_LetsEncryptCertificateExpiryCheck";
        private readonly LogContext taskLogContext;
        private readonly IOctopusRelationalStore store;
        private readonly IClock clock;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly ILogWithContext log = Log.Octopus();

        public LetsEncryptCertificateExpiryCheck(IOctopusRelationalStore store, IClock clock, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.clock = clock;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            taskLogContext = new LogContext(LogCorrelationId);
        }

        public void Trigger()
        {
            using (log.WithinBlock(taskLogContext))
            using (var connection = store.BeginTransaction())
            {
                var letsEncryptConfiguration = connection.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);
                if (!letsEncryptConfiguration.Enabled)
                {
                    log.Verbose("Let's Encrypt integration has been disabled on this CalvaDor. Nothing to do.");
                    return;
                }

                if (!letsEncryptConfiguration.CertificateExpiryDate.HasValue)
                {
                    log.Verbose("Let's Encrypt integration has been never successfully setup a certiifcate on this CalvaDor. Nothing to do.");
                    return;
                }

                // we don't want to mess with it until we're 21 days away
                if (letsEncryptConfiguration.CertificateExpiryDate.Value >= clock.GetUtcTime().AddDays(21))
                {
                    log.Verbose($"The Octopus Portal certificate expires on {letsEncryptConfiguration.CertificateExpiryDate.Value.ToString("R")}. Nothing to do (we will renew it when it gets to 21 days away).");
                    return;
                }

                log.Verbose($"The Octopus Portal certificate expires on {letsEncryptConfiguration.CertificateExpiryDate.Value.ToString("R")}. Kicking off a task to renew it.");

                // The queue time comes from DateTimeOffset.UtcNow, not from the injected clock
                // used for the expiry comparison.
                var serverTask = new ServerTask(null, "ConfigureLetsEncrypt", "Renew Let's Encrypt SSL Certificate", DateTimeOffset.UtcNow, null);
                // The task's arguments are built from the configuration loaded above.
                serverTask.SetArguments(ConfigureLetsEncryptTaskArguments.FromLetsEncryptConfiguration(letsEncryptConfiguration));

                connection.Insert(serverTask);
                connection.Commit();

                // Pulsed only after Commit, so the inserted task is committed before the queue is
                // signalled.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }
    }
}
