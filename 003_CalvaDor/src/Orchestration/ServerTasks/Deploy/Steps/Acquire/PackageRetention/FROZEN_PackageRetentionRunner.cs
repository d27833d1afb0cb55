/*
 * Runs package cache retention on each destination machine in an acquisition by sending a Calamari
 * PerformPackageRetention command directly, rather than describing the work as a side effect.
 * PackageRetentionTaskPlanner turns the acquisition plans into retention work items, and
 * OctoParallel runs them with the given parallelism. Each item runs inside a unit of work whose
 * resolved services wrap the dispatch in two layers: transient error detection on the outside and
 * guidance in the middle. A dispatch failure on a deployment target that is both transient and
 * skippable under its connectivity policy is rethrown as TransientDeploymentTargetException. Any
 * other failure propagates unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Octopus.Tentacle.Contracts;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;

public class FROZEN_PackageRetentionRunner : FROZEN_IPackageRetentionRunner
{
    /// <summary>
    /// Passed to WithIsolationName on every retention command built in
    /// DispatchWithTransientErrorHandling.
    /// </summary>
    public static string PackageRetentionIsolationName = "PackageRetention";

    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ITaskLogFactory taskLogFactory;
    readonly TagTesterFactory tagTesterFactory;
    readonly IEndpointService endpointService;

    public FROZEN_PackageRetentionRunner(IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskLogFactory taskLogFactory,
        TagTesterFactory tagTesterFactory,
        IEndpointService endpointService)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskLogFactory = taskLogFactory;
        this.tagTesterFactory = tagTesterFactory;
        this.endpointService = endpointService;
    }

    public async Task Run(ExecutionPlan executionPlan,
        IReadOnlyCollection<Planned<AcquisitionTaskPlan>> acquisitionPlans,
        int parallelism,
        CancellationToken cancellationToken)
    {
        // ContinueStartingNewTasks means a failure on one machine does not stop retention from
        // being started on the remaining machines.
        await OctoParallel.ForEach(
            PackageRetentionTaskPlanner.Create(acquisitionPlans),
            parallelism,
            (planned, token) => Run(executionPlan, planned, token),
            taskLogFactory,
            cancellationToken,
            OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
            true);
    }

    /// <summary>
    /// The unit of work supplies the services for one work item. Each wrapper hands its own token
    /// down, ct1 to ct2 to ct3, so the dispatch observes the token of the layer directly above it.
    /// Guidance gets the step description and the item's task log so retryable actions are reported
    /// under that item.
    /// </summary>
    async Task Run(ExecutionPlan plan, Planned<PackageRetentionTaskPlan> planned, CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute(async (
                IGuidance guidance,
                ITransientErrorDetectionExecutor transientErrorDetectionExecutor,
                IAdHocActionDispatcher actionDispatcher,
                IMachineService machineService,
                CancellationToken ct1) =>
            {
                // Call Guidance to handle retryable task actions.
                await transientErrorDetectionExecutor.Execute(
                    async ct2 => await guidance.Execute(
                        async ct3 => await DispatchWithTransientErrorHandling(planned, actionDispatcher, machineService, ct3),
                        "Run package cache retention",
                        false,
                        planned.TaskLog,
                        cancellationToken: ct2),
                    plan,
                    planned.TaskLog,
                    ct1);
            }, cancellationToken, nameof(PackageRetentionRunner));
    }

    async Task DispatchWithTransientErrorHandling(Planned<PackageRetentionTaskPlan> planned, IAdHocActionDispatcher actionDispatcher, IMachineService machineService, CancellationToken cancellationToken)
    {
        try
        {
            await actionDispatcher.Dispatch(
                planned.WorkItem.DestinationMachine,
                new ActionHandlerCommandBuilder(context =>
                {
                    var builder = context.CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.PerformPackageRetention)
                        .WithIsolation(ExecutionIsolation.None)
                        .WithIsolationName(PackageRetentionIsolationName);

                    // The free-disk-space variable is sent only when the work item has a value;
                    // when it is null, Calamari gets no such variable at all.
                    if (planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.HasValue)
                    {
                        builder = builder.WithVariable(SpecialVariables.Calamari.PackageRetentionPercentFreeDiskSpaceRequired, planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.ToString()!);
                    }

                    return builder;
                }),
                planned.TaskLog,
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Only an ExecutionsDeploymentTarget destination can be turned into a transient
            // failure; for any other destination type the exception is rethrown as-is.
            var prospectiveTarget = planned.WorkItem.DestinationMachine as ExecutionsDeploymentTarget;

            if (prospectiveTarget != null)
            {
                // Two checks must both pass: the strategy must classify the exception as
                // transient, and the machine service must allow the target to be skipped under the
                // work item's connectivity policy. If the first check fails, the second call is
                // never made.
                var isTransient = TargetTransientErrorDetectionStrategy.IsTransient(ex);

                if (isTransient)
                {
                    isTransient = await machineService.CanMachineBeSkippedDuringDeployment(prospectiveTarget, planned.WorkItem.ConnectivityPolicy, cancellationToken);
                }

                if (isTransient)
                {
                    // The original exception is kept as the inner exception of the transient
                    // wrapper.
                    throw new TransientDeploymentTargetException(prospectiveTarget, ex);
                }
            }

            // A bare throw rethrows the caught exception with its original stack trace.
            throw;
        }
    }
}
