/*
 * Decides whether a deployment action can get a target discovery step ahead of it, and builds that
 * step. TryCreateTargetDiscoveryStep asks the authentication details factory for credentials. On
 * failure it logs the reasons verbosely and returns false. On success it returns a new planned
 * step holding one discovery action copied from the triggering action, whose worker pool can be
 * overridden per account type through a named variable.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Aws.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public class TargetDiscoveryStepFactory : ITargetDiscoveryStepFactory
    {
        /// <summary>
        /// Looked up by GetWorkerPoolId through the account type map below.
        /// </summary>
        public const string AwsWorkerPoolNamedVariable = "Octopus.Aws.WorkerPool";

        readonly ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory;
        /// <summary>
        /// Only the AWS account type has an override variable; targets with other account types use
        /// the action's own worker pool.
        /// </summary>
        readonly Dictionary<AccountType, string> accountTypeToWorkerPoolVariableName = new()
        {
            [AccountTypes.AmazonWebServicesAccountType] = AwsWorkerPoolNamedVariable
        };

        public TargetDiscoveryStepFactory(ITargetDiscoveryAuthenticationDetailsFactory targetDiscoveryAuthenticationDetailsFactory)
        {
            this.targetDiscoveryAuthenticationDetailsFactory = targetDiscoveryAuthenticationDetailsFactory;
        }

        public bool TryCreateTargetDiscoveryStep(ITaskLogFactory taskLogFactory,
                                                 ITaskLogStackFactory taskLogStackFactory,
                                                 IExecutionPlanDiscoveryContext planDiscoveryContext,
                                                 IDeploymentTargetTypeProvider deploymentTargetType,
                                                 PlannedStep plannedStep,
                                                 PlannedAction actionForDiscovery,
                                                 out PlannedStep? discoveryStep)
        {
            // The log on top of the stack receives the failure reasons and also becomes the parent
            // of the planned discovery block.
            var taskLog = taskLogStackFactory.PeekTaskLog();

            // Set before any return, so it is null whenever the method returns false.
            discoveryStep = null;

            var actionVariables = planDiscoveryContext.GetVariablesForPlannedAction(actionForDiscovery);
            // Only failure is inspected; a successful credentials result is not kept.
            if (targetDiscoveryAuthenticationDetailsFactory.TryCreate(planDiscoveryContext.EnvironmentId, planDiscoveryContext.ParentEnvironmentId, deploymentTargetType, new ActionAndTargetScopedVariables(actionVariables), taskLog) is Octopus.Data.IFailureResult failureResult)
            {
                // An empty error list, such as when the target type supports no account types,
                // skips discovery without logging.
                if (failureResult.Errors.Any())
                {
                    taskLog.Verbose($"Could not discover {deploymentTargetType.DeploymentTargetType.DisplayName} targets for '{actionForDiscovery.Name}' due to the following reasons:");
                    foreach (var e in failureResult.Errors)
                    {
                        taskLog.Verbose($"  " + e);
                    }
                }

                return false;
            }

            var displayName = $"Discovering {deploymentTargetType.DeploymentTargetType.DisplayName} targets for '{actionForDiscovery.Name}'";
            // The log block is planned only when this lambda is invoked to obtain the step's
            // correlation id, not when the step is built.
            discoveryStep = new PlannedStep(() => taskLogFactory.PlanFutureBlock(taskLog, displayName).CorrelationId.ToCorrelationId())
            {
                StepId = "Octopus.DiscoverTargets",
                Name = displayName,
                Condition = plannedStep.Condition,
                StartTrigger = plannedStep.StartTrigger
            };

            // The action id is the triggering id prefixed with "Discovery-", and
            // TriggeringActionId keeps the link back to the original action.
            discoveryStep.Actions.Add(new()
            {
                ActionId = $"Discovery-{actionForDiscovery.ActionId}",
                TriggeringActionId = actionForDiscovery.ActionId,
                ActionType = actionForDiscovery.ActionType,
                Condition = actionForDiscovery.Condition,
                IsPackageStep = actionForDiscovery.IsPackageStep,
                IsRequired = actionForDiscovery.IsRequired,
                MachineId = actionForDiscovery.MachineId,
                Name = displayName,
                Version = actionForDiscovery.Version,
                WorkerPoolId = GetWorkerPoolId(actionForDiscovery, deploymentTargetType, actionVariables)
            });

            return true;
        }

        /// <summary>
        /// Walks the supported account types in order, and the first type with a mapped variable
        /// that is set wins. For example, an AWS target whose action sets Octopus.Aws.WorkerPool
        /// gets that pool. Otherwise it falls back to the action's own pool, which may be null.
        /// </summary>
        WorkerPoolId? GetWorkerPoolId(PlannedAction action, IDeploymentTargetTypeProvider deploymentTargetType, VariableDictionary actionVariables)
        {
            foreach (var targetSupportedAccountType in deploymentTargetType.SupportedAccountTypes)
            {
                if (accountTypeToWorkerPoolVariableName.TryGetValue(targetSupportedAccountType, out var awsWorkerPoolVariableName) &&
                    actionVariables.Get(awsWorkerPoolVariableName) is { } awsWorkerPool)
                {
                    return awsWorkerPool.ToWorkerPoolId();
                }
            }

            return action.WorkerPoolId;
        }
    }
}
