/*
 * Runs a server task that finds ephemeral environments in one space that are eligible for
 * automatic deprovisioning, and queues deprovisioning for them. The work goes through three
 * separate unit-of-work calls on an applicator. The first fetches environments that have an expiry
 * rule, the second narrows these to environments without activity in their expiry period, and the
 * third queues deprovisioning for what remains. If either of the first two results is empty, the
 * task logs a message and returns early.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.Orchestration.ServerTasks.AutomaticDeprovisioningRules;

[TaskController("AutomaticDeprovisioningRules", typeof(ApplyAutomaticDeprovisioningRulesTaskArguments))]
public class ApplyAutomaticDeprovisioningRulesTaskController : ITaskController
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly ITaskLog taskLog;
    /// <summary>
    /// Lazy, so the space partition is resolved when the first log line reads the space name.
    /// </summary>
    private readonly Lazy<ISpecificSpacePartition> spacePartition;

    public ApplyAutomaticDeprovisioningRulesTaskController(
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskLog taskLog,
        Lazy<ISpecificSpacePartition> spacePartition)
    {
        this.taskLogFactory = taskLogFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskLog = taskLog;
        this.spacePartition = spacePartition;
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        // Wraps the whole run in a tracing activity named after the concrete type, which is
        // disposed when Execute returns.
        using var scope = ActivitySources.Default.StartActivity($"{GetType().Name}.Execute");
        taskLog.Info($"Starting to apply automatic deprovisioning rules for ephemeral environments in space {spacePartition.Value.Space.Name}.");

        var ephemeralEnvironmentsWithExpiryRule = await unitOfWorkExecutor.Execute<AutomaticDeprovisioningRuleApplicator, IReadOnlyList<Core.Model.Environments.EphemeralDeploymentEnvironment>>(
            async (applicator, ct) => await applicator.GetExpirableEnvironments(ct), cancellationToken, nameof(Execute));

        if (ephemeralEnvironmentsWithExpiryRule.Count == 0)
        {
            taskLog.Info("No expired ephemeral environments found.");
            return;
        }

        // The second filter takes the first list as its input, so it only ever sees environments
        // that already have an expiry rule.
        var environmentsWithoutActivity = await unitOfWorkExecutor.Execute<AutomaticDeprovisioningRuleApplicator, IReadOnlyList<Core.Model.Environments.EphemeralDeploymentEnvironment>>(
            async (applicator, ct) => await applicator.GetEnvironmentsWithoutActivityInExpiryPeriod(ephemeralEnvironmentsWithExpiryRule, ct), cancellationToken, nameof(Execute));

        if (environmentsWithoutActivity.Count == 0)
        {
            taskLog.Info("No expired ephemeral environments found.");
            return;
        }

        await unitOfWorkExecutor.Execute<AutomaticDeprovisioningRuleApplicator>(
            async (applicator, ct) => await applicator.QueueDeprovisioningForEnvironments(environmentsWithoutActivity, ct), cancellationToken, nameof(Execute));
        
        // Closes the task log through its factory; this line is reached only on the path where
        // deprovisioning was queued.
        taskLogFactory.Finish(this.taskLog);
    }
}
