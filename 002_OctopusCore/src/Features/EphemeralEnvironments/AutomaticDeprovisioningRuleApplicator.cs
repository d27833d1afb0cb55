/*
 * Picks ephemeral deployment environments that have gone idle past their deprovisioning rule and
 * asks the mediator to deprovision them. The three public methods form a chain.
 * GetExpirableEnvironments loads every environment and drops those that never expire or are
 * already deprovisioning. GetEnvironmentsWithoutActivityInExpiryPeriod drops those created or used
 * within their expiry window, and QueueDeprovisioningForEnvironments sends one deprovision command
 * for each environment left. Each step writes its decisions into its own block nested under
 * whichever task log is on top of the task log stack when it is called, so the caller must have a
 * task log in place first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Time;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public class AutomaticDeprovisioningRuleApplicator
    {
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentDocumentStore;
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IMediator mediator;
        /// <summary>
        /// Sole source of the current UTC time used to build each environment's activity cut-off.
        /// </summary>
        private readonly IClock clock;

        /// <summary>
        /// Only server tasks with exactly these names count as activity; any other task run against
        /// an environment does not keep it alive.
        /// </summary>
        private readonly IReadOnlyList<string> activityTaskNames = new List<string>
        {
            "Deploy",
            "RunbookRun"
        };

        public AutomaticDeprovisioningRuleApplicator(ITaskLogStackFactory taskLogStackFactory,
            ITaskLogFactory taskLogFactory,
            IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentDocumentStore,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IMediator mediator,
            IClock clock)
        {
            this.taskLogStackFactory = taskLogStackFactory;
            this.taskLogFactory = taskLogFactory;
            this.ephemeralEnvironmentDocumentStore = ephemeralEnvironmentDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.mediator = mediator;
            this.clock = clock;
        }

        /// <summary>
        /// Returns the environments whose rule allows expiry and that are not already being
        /// deprovisioned; an empty store gives an empty list.
        /// </summary>
        public async Task<IReadOnlyList<EphemeralDeploymentEnvironment>> GetExpirableEnvironments(CancellationToken cancellationToken)
        {
            using var _ = ActivitySources.Default.StartActivity($"{nameof(AutomaticDeprovisioningRuleApplicator)}.{nameof(GetExpirableEnvironments)}");

            var taskLog = taskLogFactory.CreateBlock(taskLogStackFactory.PeekTaskLog(), "Retrieve expirable environments");
            taskLog.Info($"Retrieving ephemeral environments with automatic deprovisioning rules.");
            // Loads the whole query result into memory, so the rule checks below run in process
            // rather than in the store.
            var ephemeralDeploymentEnvironments = await ephemeralEnvironmentDocumentStore.Query().ToListAsync(cancellationToken);
            taskLog.Info($"Found {ephemeralDeploymentEnvironments.Count} ephemeral environments in space");
            var environments = new List<EphemeralDeploymentEnvironment>();
            foreach (var environment in ephemeralDeploymentEnvironments)
            {
                // The never-expire check comes first, so an environment that is both
                // never-expiring and deprovisioning is logged under the never-expire reason.
                if (environment.AutomaticDeprovisioningRule.ShouldNotExpire)
                {
                    taskLog.Info($"Skipping automatic deprovisioning for environment '{environment.Name}' as it is configured to never expire.");
                }
                else if (environment.IsDeprovisioning())
                {
                    taskLog.Info($"Skipping automatic deprovisioning for environment '{environment.Name}' as it is already being deprovisioned.");
                }
                else
                {
                    environments.Add(environment);
                }
            }

            taskLogFactory.Finish(taskLog);
            return environments;
        }

        /// <summary>
        /// Keeps an environment only when it is older than its expiry window and no Deploy or
        /// RunbookRun task was queued against it inside that window; it runs one store query for
        /// each environment that passes the age check.
        /// </summary>
        public async Task<IReadOnlyList<EphemeralDeploymentEnvironment>> GetEnvironmentsWithoutActivityInExpiryPeriod(IReadOnlyList<EphemeralDeploymentEnvironment> expirableEnvironments,
            CancellationToken cancellationToken)
        {
            using var _ =
                ActivitySources.Default.StartActivity($"{nameof(AutomaticDeprovisioningRuleApplicator)}.{nameof(GetEnvironmentsWithoutActivityInExpiryPeriod)}");

            var taskLog = taskLogFactory.CreateBlock(taskLogStackFactory.PeekTaskLog(), "Filter environments without activity");
            var environmentsToExpire = new List<EphemeralDeploymentEnvironment>();
            foreach (var environment in expirableEnvironments)
            {
                // Subtracts both parts of the rule from now: with ExpiryDays 2 and ExpiryHours 6
                // the cut-off is 54 hours before the current time.
                var activityCutOffDate = clock.GetUtcTime()
                    .AddDays(environment.AutomaticDeprovisioningRule.ExpiryDays * -1)
                    .AddHours(environment.AutomaticDeprovisioningRule.ExpiryHours * -1);

                // Only a creation time strictly later than the cut-off counts as new; an
                // environment created exactly at the cut-off goes on to the activity check.
                if (environment.Created > activityCutOffDate)
                {
                    taskLog.Info($"Skipping automatic deprovisioning for environment '{environment.Name}' as it was created within the expiry period");
                }
                else
                {
                    // The environment id is converted to a deployment environment id to match
                    // ServerTask.EnvironmentId; a task queued exactly at the cut-off falls outside
                    // the window.
                    var lastActivityInExpiryPeriod = await serverTaskDocumentStore.Query()
                        .Where(task => task.EnvironmentId == environment.Id.ToDeploymentEnvironmentId()
                                       && activityTaskNames.Contains(task.Name)
                                       && task.QueueTime > activityCutOffDate)
                        .OrderByDescending(x => x.QueueTime)
                        .FirstOrDefaultAsync(cancellationToken);

                    // Only the presence of a matching task decides the outcome; the descending
                    // order just makes the logged task the most recent one.
                    if (lastActivityInExpiryPeriod != null)
                    {
                        taskLog.Info($"Skipping automatic deprovisioning for environment '{environment.Name}' as it has activities in the expiry period");
                        taskLog.Info($"Last activity in expiry period: {lastActivityInExpiryPeriod.Description} at {lastActivityInExpiryPeriod.QueueTime}");
                    }
                    else
                    {
                        taskLog.Info($"Environment '{environment.Name}' is eligible for automatic deprovisioning as it has no activities in the expiry period");
                        environmentsToExpire.Add(environment);
                    }
                }
            }

            taskLogFactory.Finish(taskLog);
            return environmentsToExpire;
        }

        /// <summary>
        /// Sends the commands one at a time, awaiting each before the next, and does not re-check
        /// whether the environments are still expirable.
        /// </summary>
        public async Task QueueDeprovisioningForEnvironments(IReadOnlyList<EphemeralDeploymentEnvironment> expirableEnvironments, CancellationToken cancellationToken)
        {
            using var _ = ActivitySources.Default.StartActivity($"{nameof(AutomaticDeprovisioningRuleApplicator)}.{nameof(QueueDeprovisioningForEnvironments)}");

            var parentTaskLog = taskLogStackFactory.PeekTaskLog();
            var taskLog = taskLogFactory.CreateBlock(parentTaskLog, "Deprovision ephemeral environments");
            foreach (var environment in expirableEnvironments)
            {
                await QueueDeprovisioningOfEnvironment(environment, taskLog, cancellationToken);
            }

            taskLogFactory.Finish(taskLog);
        }

        /// <summary>
        /// Sends a single deprovision command built from the environment's space and id, and logs
        /// the outcome into the given block.
        /// </summary>
        private async Task QueueDeprovisioningOfEnvironment(EphemeralDeploymentEnvironment environment,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            try
            {
                var command = new DeprovisionEphemeralEnvironmentCommand(environment.SpaceId, environment.Id.ToDeploymentEnvironmentId());
                await mediator.Do<DeprovisionEphemeralEnvironmentCommand, DeprovisionEphemeralEnvironmentResponse>(command, cancellationToken);
            }
            catch (Exception e)
            {
                // Any exception from the command is logged with the environment name and
                // swallowed, so one failed environment does not stop the rest of the batch from
                // being queued.
                taskLog.Error(e, $"Failed to queue deprovisioning of environment '{environment.Name}' because: {e.Message}");
                // Returning here keeps the success message from being written for a failed
                // command.
                return;
            }

            taskLog.Info($"Queued deprovisioning of environment '{environment.Name}'");
        }
    }
}
