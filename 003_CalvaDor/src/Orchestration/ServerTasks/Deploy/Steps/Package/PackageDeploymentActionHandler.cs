/*
 * Handles the generic package deployment step, letting registered contributors change what happens
 * for the current deployment target type. Contributors are asked in array order, and the first one
 * that skips or redirects decides the outcome. Later contributors are then not consulted. A
 * redirect resolves another action handler from the Autofac lifetime scope and delegates command
 * creation to it. If every contributor defers, the base deploy-package command is built.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using Octopus.Shared;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        readonly ILifetimeScope container;
        readonly IContributeToPackageDeployment[] contributors;

        public PackageDeploymentActionHandler(ILifetimeScope container,
            IContributeToPackageDeployment[] contributors)
        {
            this.container = container;
            this.contributors = contributors;
        }

        public override string Id { get; } = SpecialVariables.Action.Package.ActionTypeName;

        public override IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Contributors receive the target type, so a step with no target fails here with a
            // controlled failure instead of running.
            if (context.DeploymentTargetType == null)
            {
                throw new ControlledFailureException(
                    $"The {Name} step must run against a deployment target");
            }

            foreach (var contributor in contributors)
            {
                var contribution = contributor.Contribute(context.DeploymentTargetType, context, taskLog);
                switch (contribution)
                {
                    // A default result, or any result type not matched below, moves on to the next
                    // contributor.
                    case DoDefaultPackageDeploymentContributionResult _:
                        continue;
                    case SkipPackageDeploymentContributionResult _:
                        // Skipping yields a no-op command, or, when no-op support is off, a custom
                        // command that only reports success. Either way the step completes without
                        // deploying the package.
                        return context.NoOpCommandSupportIsEnabled
                            ? new NoOpActionCommand()
                            : context.CustomActionCommand(ExecuteCommandWithSuccessfulResult);
                    case RedirectToHandlerContributionResult result:
                        // The resolved service must implement IActionHandler, otherwise the cast
                        // throws. The redirected handler receives the same context and log.
                        return ((IActionHandler)container.Resolve(result.Handler))
                            .GetCommand(context, taskLog);
                }
            }

            return base.GetCommand(context, taskLog);
        }

        /// <summary>
        /// Awaits a completed task only to satisfy the async signature; the result is always
        /// success.
        /// </summary>
        async Task<IActionHandlerResult> ExecuteCommandWithSuccessfulResult(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return ActionHandlerResult.FromSuccess();
        }

        public override ActionHandlerCategory[] Categories { get; } = {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package,
            ActionHandlerCategory.Featured
        };

        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            return builder;
        }
    }
}
