/*
 * Runs one scheduled job inside its own system-scoped unit of work and turns any failure into a
 * result rather than an exception. Run starts a root tracing activity, passes the job's concrete
 * type to ExecuteInJobUnitOfWork, casts the object handed to the delegate to IRunnableJob,
 * triggers it and then reads its next run time. ExecuteInJobUnitOfWork adds per-run registrations
 * to the executor's container: a system automation context and a transaction naming service whose
 * name combines the job name, correlation id and thread id. Completion is logged at Verbose, or at
 * Warning once it takes longer than 30 seconds.
 */
using System.Diagnostics;
using Autofac;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class JobRunner : IJobRunner
    {
        /// <summary>
        /// Activities from this source are only created when a listener subscribes to the
        /// Octopus.Jobs name, which is why Run uses activity?.
        /// </summary>
        private static readonly ActivitySource ActivitySource = new("Octopus.Jobs");

        readonly Serilog.ILogger logger;
        readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        readonly TimeSpan longJobWarningThreshold;

        public JobRunner(Serilog.ILogger logger, ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider)
        {
            this.logger = logger;
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            // Fixed threshold for LogJobCompletion; runs longer than this are logged at Warning.
            this.longJobWarningThreshold = TimeSpan.FromSeconds(30);
        }

        public async Task ExecuteInJobUnitOfWork(
            string jobName,
            Type componentType,
            Func<object, CancellationToken, Task> unitOfWork,
            CancellationToken cancellationToken)
        {
            await systemScopedUnitOfWorkExecutorProvider.GetExecutor()
                .WithAdditionalConfiguration(builder =>
                {
                    builder.RegisterType<SystemAutomationContext>().As<IAutomationContext>().InstancePerLifetimeScope();
                    // The delegate runs when the naming service is first resolved, so the thread
                    // id is the one current at that moment; SingleInstance makes later resolutions
                    // from this container reuse that same name.
                    builder.Register(c =>
                        {
                            var correlationId = c.Resolve<ICorrelationIdProvider>().CorrelationId;
                            var transactionName = new TransactionName(jobName, correlationId, Thread.CurrentThread.ManagedThreadId);
                            return new ExplicitTransactionNamingService(transactionName.ToString());
                        })
                        .As<ITransactionNamingService>()
                        .SingleInstance();
                })
                .Execute(componentType, unitOfWork, cancellationToken, $"{UnitOfWorkLifetimeTags.LongRunningTaskScope}.{nameof(JobRunner)}.{nameof(Run)}");
        }

        public async Task<JobRunResult> Run(JobDefinition definition, CancellationToken cancellationToken)
        {
            // Written inside the delegate's finally block; it stays null when the failure happens
            // before the job is triggered, for example when the cast to IRunnableJob throws.
            DateTimeOffset? nextRunTime = null;
            // Clearing the ambient activity makes the job's span a new root rather than a child of
            // whatever activity the calling thread was carrying.
            Activity.Current = null;
            using var activity = ActivitySource.StartActivity(definition.Name);
            activity?.AddTag("job.name", definition.Name);
            var startTimestamp = Stopwatch.GetTimestamp();
            var name = definition.ConcreteType.Name;

            try
            {
                logger.Verbose("Executing job {JobName}", name);

                await ExecuteInJobUnitOfWork(
                    name,
                    definition.ConcreteType,
                    async (job, ct) =>
                    {
                        var runnableJob = (IRunnableJob)job;
                        try
                        {
                            await runnableJob.Trigger(ct);
                        }
                        finally
                        {
                            // Reading the next run time in finally lets a job that threw still
                            // report when it should run again; the outer catch returns that time
                            // with the failed flag.
                            nextRunTime = runnableJob.GetNextRunTime();
                        }
                    }, cancellationToken);

                LogJobCompletion(Stopwatch.GetElapsedTime(startTimestamp), name);

                return new JobRunResult(nextRunTime, true);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, ends here, so callers get a result and
                // never an exception from this runner.
                logger.Error(ex, "Error executing job {JobName}", name);

                return new JobRunResult(nextRunTime, false);
            }
        }

        private void LogJobCompletion(TimeSpan elapsed, string jobName)
        {
            // The comparison is strict: a run of exactly 30 seconds logs at Verbose, while 45
            // seconds logs at Warning.
            var level = elapsed > longJobWarningThreshold
                ? Serilog.Events.LogEventLevel.Warning
                : Serilog.Events.LogEventLevel.Verbose;

            logger.Write(level, "Job {JobName} completed in {Elapsed}", jobName, elapsed);
        }
    }
}
