/*
 * Defines a built-in action, shown in the step template picker, that updates Argo CD application
 * manifests through Calamari. GetCommand asks the Argo CD command builder factory for a builder
 * that runs the UpdateArgoCDAppManifests command. It points the substitute-in-files targets at the
 * Git input path and adds the staged package argument. It also switches on the substitute-in-files
 * feature alongside whatever features the action already has enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public partial class ArgoCDUpdateApplicationManifestsActionHandler : IActionHandler
    {
        public ArgoCDUpdateApplicationManifestsActionHandler(
            ArgoCDActionCommandBuilderFactory commandBuilderFactory)
        {
            // The Calamari command name is fixed here, and every GetCommand passes it to the
            // factory.
            toolCommand = KnownCalamariCommands.UpdateArgoCDAppManifests;
            this.commandBuilderFactory = commandBuilderFactory;
        }
        readonly string toolCommand;
        readonly ArgoCDActionCommandBuilderFactory commandBuilderFactory;

        public string Id => ArgoCDActionNames.UpdateArgoCDApplicationManifests;
        public string Name => "Update Argo CD Application Manifests";
        public string Description => string.Empty;
        public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;

        public bool CanRunOnDeploymentTarget => false;

        /// <summary>
        /// Listed under both the Argo CD and Kubernetes categories as well as the built-in and
        /// featured ones.
        /// </summary>
        public ActionHandlerCategory[] Categories =>
        [
            ActionHandlerCategory.BuiltInStep,
            KubernetesConstants.ArgoCDActionHandlerCategory,
            KubernetesConstants.KubernetesActionHandlerCategory,
            ActionHandlerCategory.Featured
        ];

        public IEnumerable<string> Features => ["Generate manifests from templates using Octopus variables", "Commit new or updated manifests to Git for Argo CD to deploy"];

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            var commandBuilder = commandBuilderFactory.CreateArgoCommandBuilder(toolCommand, context, taskLog);
            // A missing input path becomes an empty string, so the substitution targets variable
            // is always set.
            var substituteInFilesTargets = context.Variables.Get(SpecialVariables.Action.Git.InputPath) ?? string.Empty;

            commandBuilder.WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, substituteInFilesTargets);
            commandBuilder.WithStagedPackageArgument();

            // The action's enabled features come first and SubstituteInFiles is appended, so
            // features A and B give "A,B,Octopus.Features.SubstituteInFiles". No de-duplication is
            // done, so a feature already listed appears again.
            var enabledFeatures =
                string.Join(",", context.Variables.GetStrings(KnownVariables.Action.EnabledFeatures).Concat(new[]
                {
                    "Octopus.Features.SubstituteInFiles"
                }));

            commandBuilder.WithVariable(KnownVariables.Action.EnabledFeatures, string.Join(",", enabledFeatures));
            return commandBuilder;
        }
    }
}
