/*
 * Runs every injected integrity check inside one unit of work against a single database context,
 * ordered by the value SqlQueryCheckOrder.GetOrder gives for each check's runtime type. Each check
 * gets a padded Passed or Failed line in the task log. PerformCheck turns a check's result or
 * exception into a boolean, and for failures, warnings and exceptions it also opens a task log
 * block with the details. The overall result is the AND of all outcomes; if any check failed, an
 * ActivityFailedException is thrown only after every check has run and been logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Database;
using Octopus.Data;
using CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck
{
    public class SystemIntegrityCheckTaskArguments
    {
    }

    [TaskController("SystemIntegrityCheck", typeof(SystemIntegrityCheckTaskArguments))]
    public class SystemIntegrityCheckTaskController : ITaskController
    {
        private readonly ILogger logger;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ISystemIntegrityCheck[] checks;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ITaskLog taskLog;

        public SystemIntegrityCheckTaskController(
            ISystemIntegrityCheck[] checks,
            ILogger logger,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog)
        {
            this.checks = checks;
            this.logger = logger;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            logger.Information("Running System Integrity Check");

            var overallResult = true;

            await unitOfWorkExecutor.Execute<IOctopusDbContextProvider>(async (dbContextProvider, _) =>
            {
                var dbContext = await dbContextProvider.GetAsync(cancellationToken);

                // A failing check does not stop the loop, so one run reports every failing check
                // rather than only the first.
                foreach (var check in checks.OrderBy(c => SqlQueryCheckOrder.GetOrder(c.GetType())))
                {
                    var result = PerformCheck(check, dbContext);
                    overallResult &= result;

                    // PadRight fills the description with dots up to 60 characters so the status
                    // columns line up; longer descriptions are not cut and push the status further
                    // right.
                    if (result)
                        taskLog.Info(check.Description.PadRight(60, '.') + " [ Passed ]");
                    else
                        taskLog.Error(check.Description.PadRight(60, '.') + " [ Failed ]");
                }

                logger.Information("Completed System Integrity Check. Overall Result: {Result}", overallResult ? "Passed" : "Failed");
                // The throw happens inside the unit of work callback after the summary is logged,
                // so the task is marked failed while every per-check line is already written.
                if (!overallResult)
                    throw new ActivityFailedException("One or more data errors were found.");
            }, cancellationToken, "SystemIntegrityCheckTaskController.Execute");
        }

        /// <summary>
        /// Only an IFailureResult or a thrown exception counts as failed; warnings and unrecognised
        /// result types count as passed. A success returns before any block is created, so passing
        /// checks add no block to the task log.
        /// </summary>
        private bool PerformCheck(ISystemIntegrityCheck check, OctopusDbContext dbContext)
        {
            try
            {
                var result = check.Execute(dbContext);
                if (result is ISuccessResult)
                    return true;

                var blockCorrelator = taskLogFactory.CreateBlock(taskLog, check.Description);
                switch (result)
                {
                    case IFailureResult failure:
                        blockCorrelator.Fatal(failure.ErrorString);
                        logger.Information("{CheckDescription} check returned errors: {Error}", check.Description, failure.ErrorString);
                        taskLogFactory.Finish(blockCorrelator);
                        return false;

                    case IWarningResult warning:
                        blockCorrelator.Warn(warning.WarningString);
                        logger.Warning("{CheckDescription} check returned warnings: {Warning}", check.Description, warning.WarningString);
                        taskLogFactory.Finish(blockCorrelator);
                        return true;

                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Catching here lets the remaining checks still run; the exception is written as a
                // fatal block and the check counts as failed.
                var blockCorrelator = taskLogFactory.CreateBlock(taskLog, check.Description);
                blockCorrelator.Fatal(ex, "An error occured running the check");
                logger.Information(ex, "{CheckDescription} check threw and error", check.Description);
                taskLogFactory.Finish(blockCorrelator);
                return false;
            }
        }
    }
}
