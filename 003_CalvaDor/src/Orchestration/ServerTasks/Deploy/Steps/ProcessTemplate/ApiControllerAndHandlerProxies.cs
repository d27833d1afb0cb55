/*
 * Defines step handlers for process templates and package deployment. The process template handler
 * is hidden from the step picker, and its command always fails when it runs. The package handler
 * first asks each contributor about the current deployment target. A contributor can skip the
 * step, redirect it to another handler resolved from the container, or leave it to the shared
 * base. The base builds a legacy Calamari deploy-package command with the staged package.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Shared;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ProcessTemplate
{
    public class ProcessTemplateActionHandler: IActionHandler
    {
        public string Id => SpecialVariables.Action.ProcessTemplate.ActionTypeName;
        public string Name => "Process Template";
        public string Description => "Executes an Octopus process template.";
        public string Keywords => null;
        public bool ShowInStepTemplatePickerUI => false;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;
        public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();
        public IEnumerable<string> Features => null;

        /// <summary>
        /// Only wraps ExecuteCommand, so getting the command succeeds and the failure comes when
        /// the command runs.
        /// </summary>
        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return context.CustomActionCommand(ExecuteCommand);
        }

        private static async Task<IActionHandlerResult> ExecuteCommand(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Awaiting makes the method truly async, so the exception is stored in the returned
            // task instead of being thrown at call time.
            await Task.CompletedTask;
            throw new Exception("Process templates cannot be executed directly.");
        }
    }
}

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public abstract partial class BasePackageDeploymentActionHandler : IActionHandler
    {
        public virtual string Name => "Deploy a Package";
        public virtual string Description => "Deploy the contents of a package to one or more deployment targets.";
        public string Keywords => null;
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        /// <summary>
        /// Virtual so subclasses can set their own picker categories.
        /// </summary>
        public virtual ActionHandlerCategory[] Categories => new[] {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package
        };

        public IEnumerable<string> Features => null;

        public virtual IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        private ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // After building deploy-package with the staged package argument, the concrete
            // handler's HandlePlatformRestrictions may add a platform constraint.
            return HandlePlatformRestrictions(context.CalamariCommand(CalamariFlavours.CalamariLegacy, "deploy-package").WithStagedPackageArgument());
        }
    }

    public partial class PackageDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public PackageDeploymentActionHandler(ILifetimeScope container, IContributeToPackageDeployment[] contributors)
        {
            this.container = container;
            this.contributors = contributors;
        }

        public override string Id => SpecialVariables.Action.Package.ActionTypeName;

        public override IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Checked before any contributor is asked, so a step with no target type ends as a
            // controlled failure.
            if (context.DeploymentTargetType == null)
                throw new ControlledFailureException(
                    $"The {Name} step must run against a deployment target");

            // Contributors are asked in array order, and the first skip or redirect result
            // decides. Default results, and results of any other type, move on to the next
            // contributor. When no contributor decides, the base command is used.
            foreach (var packageContributor in contributors)
            {
                var contribution = packageContributor.Contribute(context.DeploymentTargetType, context, taskLog);

                if (contribution is DoDefaultPackageDeploymentContributionResult)
                    continue;

                if (contribution is SkipPackageDeploymentContributionResult)
                    return context.CustomActionCommand(ExecuteCommandWithSuccessfulResult);

                if (contribution is RedirectToHandlerContributionResult redirectResult)
                {
                    // Resolves the named handler type from the Autofac scope and returns that
                    // handler's command for the same context and log.
                    var newActionHandler = (IActionHandler)container.Resolve(redirectResult.Handler);
                    return newActionHandler.GetCommand(context, taskLog);
                }
            }

            return base.GetCommand(context, taskLog);
        }

        public override ActionHandlerCategory[] Categories => new[] {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package,
            ActionHandlerCategory.Featured
        };

        /// <summary>
        /// Adds no platform constraint to the deploy-package command.
        /// </summary>
        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            return builder;
        }

        async Task<IActionHandlerResult> ExecuteCommandWithSuccessfulResult(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return ActionHandlerResult.FromSuccess();
        }
    }
}
