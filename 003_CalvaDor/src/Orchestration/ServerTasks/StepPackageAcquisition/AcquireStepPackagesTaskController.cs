/*
 * Runs a task that adds new step packages from a remote source unless the features configuration
 * turns automatic step updates off. Execute first reads that flag in one unit of work, then runs
 * acquisition in a second one. It reports each acquired package to both the Serilog logger and the
 * task log. It publishes StepPackageAcquiredEvent only when something new was acquired.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Features;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.StepPackageAcquisition
{
    /// <summary>
    /// Has no members; the TaskController attribute below names it as the task's argument type.
    /// </summary>
    public class AcquireStepPackagesTaskArguments
    {
    }
}

namespace CalvaDor.Orchestration.ServerTasks.StepPackageAcquisition
{
    /// <summary>
    /// Binds the task name string to the empty arguments type above.
    /// </summary>
    [TaskController("AcquireStepPackages", typeof(AcquireStepPackagesTaskArguments))]
    public class AcquireStepPackagesTaskController : ITaskController
    {
        private readonly IRemoteStepPackageSource remoteStepPackageSource;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ILogger logger;
        private readonly ITaskLog taskLog;

        public AcquireStepPackagesTaskController(IRemoteStepPackageSource remoteStepPackageSource, IUnitOfWorkExecutor unitOfWorkExecutor, ILogger logger, ITaskLog taskLog)
        {
            this.remoteStepPackageSource = remoteStepPackageSource;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // When this returns false, the method ends without contacting the remote source, and
            // the message is logged twice: once inside the check and once here.
            if (!await IsSynchronisationEnabled(cancellationToken))
            {
                logger.Information("Step template updates has been disabled.");
                taskLog.Info("Step template updates has been disabled.");
                return;
            }

            logger.Information("Updating step template library...");
            taskLog.Info("Updating step template library...");

            // The acquirer, mediator and token passed to the lambda are supplied by the
            // unit-of-work executor, not by this class.
            await unitOfWorkExecutor.Execute(async (IStepPackageAcquirer acquirer, IMediator mediator, CancellationToken cancelToken) =>
            {
                var acquiredStepPackages = await acquirer.AcquireStepPackages(remoteStepPackageSource, cancelToken);

                // Picks the wording for the count. For example, 0 gives "Acquired 0 new step
                // packages.", 1 gives "Acquired 1 new step package:" and 3 gives "Acquired 3 new
                // step packages:", each followed by one line per package.
                var packageText = "packages:";
                if (acquiredStepPackages.Count == 0)
                {
                    packageText = "packages.";
                }
                else if (acquiredStepPackages.Count == 1)
                {
                    packageText = "package:";
                }

                taskLog.Info($"Acquired {acquiredStepPackages.Count} new step {packageText}");

                foreach (var acquiredStepPackage in acquiredStepPackages)
                {
                    logger.Information("Acquired new step package: {StepPackageIdentifier}.", acquiredStepPackage);
                    taskLog.Info(acquiredStepPackage.ToString());
                }

                logger.Information("Acquired {AcquiredStepPackageCount} step package(s).", acquiredStepPackages.Count);

                // Publishing is skipped when the acquirer returned no packages.
                if (acquiredStepPackages.Any())
                {
                    await mediator.Publish(new StepPackageAcquiredEvent(), cancelToken);
                }
            }, cancellationToken, "Execute");
        }

        private async Task<bool> IsSynchronisationEnabled(CancellationToken cancellationToken)
        {
            var isSynchronisationEnabled = await unitOfWorkExecutor.Execute(async (IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore, CancellationToken a) =>
            {
                // A missing configuration document counts as enabled; only an existing document
                // whose flag is false turns updates off.
                var featuresConfiguration = await featuresConfigurationDocumentStore.GetOrNullAsync(FeaturesConfiguration.SingletonId, a);
                if (featuresConfiguration != null && !featuresConfiguration.IsAutomaticStepUpdatesEnabled)
                {
                    taskLog.Info("Step Template Updates feature is disabled.");
                    return false;
                }

                return true;
            }, cancellationToken, "IsSynchronisationEnabled");
            return isSynchronisationEnabled;
        }
    }
}
