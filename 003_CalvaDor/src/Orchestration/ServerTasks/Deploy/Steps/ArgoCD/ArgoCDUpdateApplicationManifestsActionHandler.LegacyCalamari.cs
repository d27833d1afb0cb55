/*
 * Builds the legacy Calamari commit-to-Git command for the Argo CD manifest update step, and
 * describes that step to the step picker. GetCommand blocks on an async builder that reads the
 * step variables, turns on file substitution and chooses between a pull request and a direct
 * commit. Inside a unit of work it then loads the matching Argo CD applications and resolves a
 * username/password Git credential for each distinct repository URL. It ships these encrypted as a
 * data file, with a one-off password passed as an argument. The lazy executor is resolved only
 * when a command is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Shared.Security;
using Octopus.Variables;
using Octopus.Variables.Special;
using IActionHandler = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public partial class ArgoCDUpdateApplicationManifestsActionHandler : IActionHandler
    {
        public ArgoCDUpdateApplicationManifestsActionHandler(ArgoCdUpdateAppFromTemplateFeatureToggle argoCdUpdateAppFromTemplateFeatureToggle,
            ArgoCDCreatePullRequestFeatureToggle argoCDCreatePullRequestFeatureToggle,
            Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor)
        {
            this.argoCdUpdateAppFromTemplateFeatureToggle = argoCdUpdateAppFromTemplateFeatureToggle;
            this.argoCDCreatePullRequestFeatureToggle = argoCDCreatePullRequestFeatureToggle;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public string Id => ArgoCDActionNames.UpdateArgoCDApplicationManifests;
        public string Name => "Update Argo CD Application Manifests";

        public string Description => string.Empty;

        public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";

        /// <summary>
        /// Reads the toggle synchronously each time the property is read, so the step appears in
        /// the picker only while the toggle is enabled.
        /// </summary>
        public bool ShowInStepTemplatePickerUI => argoCdUpdateAppFromTemplateFeatureToggle.IsEnabled(CancellationToken.None).AsSync();
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;

        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            Octopus.Kubernetes.KubernetesConstants.ArgoCDActionHandlerCategory,
            Octopus.Kubernetes.KubernetesConstants.KubernetesActionHandlerCategory,
            ActionHandlerCategory.Featured,
        };

        public IEnumerable<string> Features => new[]
        {
            "Generate manifests from templates using Octopus variables",
            "Commit new or updated manifests to Git for Argo CD to deploy"
        };

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // The interface is synchronous, so this blocks on the async builder and passes no
            // cancellation.
            return CreateCalamariCommandBuilder(context, taskLog, CancellationToken.None).GetAwaiter().GetResult();
        }

        async Task<IActionHandlerCommand> CreateCalamariCommandBuilder(IActionHandlerContext context, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var stepVariableFactory = new ArgoCDActionVariablesFactory();
            // The toggle is read once, and the same value feeds both the variable factory and the
            // pull-request decision below, so the two cannot disagree.
            var argoCDCreatePullRequestFeatureToggleIsActive = await argoCDCreatePullRequestFeatureToggle.IsEnabled(cancellationToken);
            var stepVariables = stepVariableFactory.CreateArgoCDActionVariables(context.Variables, argoCDCreatePullRequestFeatureToggleIsActive);

            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariLegacy, KnownCalamariCommands.CommitToGit);

            // enable SubstituteInFiles feature
            var targetFeatures = string.Join(",", context.Variables.GetStrings(KnownVariables.Action.EnabledFeatures).Concat(new[] { "Octopus.Features.SubstituteInFiles" }));
            // For existing features "A,B" the value becomes
            // "A,B,Octopus.Features.SubstituteInFiles", which keeps earlier features enabled
            // alongside substitution.
            commandBuilder.WithVariable(KnownVariables.Action.EnabledFeatures, string.Join(",", targetFeatures), false);

            var createPullRequest = ArgoCDActionHandlerHelper.ShouldCreatePullRequestForCurrentEnvironment(context, argoCDCreatePullRequestFeatureToggleIsActive);
            taskLog.Verbose(createPullRequest ? "Creating pull requests for changes in this environment" : "Committing directly to branch for changes in this environment");
            // bool.ToString yields "True" or "False", and the invariant culture keeps that fixed
            // whatever the server's locale.
            commandBuilder.WithVariable(SpecialVariables.Action.ArgoCD.PullRequest.Create, createPullRequest.ToString(System.Globalization.CultureInfo.InvariantCulture), false);

            // The executor supplies the repository, credential store and loader, and runs the
            // whole credential and data-file work in one unit of work named for this step.
            return await unitOfWorkExecutor.Value.Execute(async (
                IArgoCDApplicationRepository appRepository,
                IReadOnlyDocumentStore<SpaceGitCredential, string> credentialStore,
                GitRepositoryCredentialLoader gitRepositoryCredentialLoader,
                CancellationToken ct) =>
            {
                var applications = await appRepository.GetApplications(stepVariables.ProjectSlug,
                    stepVariables.EnvironmentSlug,
                    stepVariables.TenantSlug,
                    ct);

                // Distinct means each repository URL is resolved once, even when several
                // applications or sources share it.
                var gitUrls = applications.SelectMany(app => app.ApplicationSources)
                    .ToList()
                    .Select(s => s.RepositoryUrl)
                    .Distinct();

                var gitCredentialLookup = new Dictionary<Uri, UsernamePasswordGitCredentialDetails>();
                foreach (var gitUrl in gitUrls)
                {
                    // The credential found for the URL is cast to username/password details, so a
                    // credential of another kind throws here and the command is not built.
                    var resolved = await gitRepositoryCredentialLoader.GetCredentialedRepository(gitUrl, taskLog, ct);
                    var gitCredential = await credentialStore.GetAsync(resolved.GitCredentialId.ToString(), ct);
                    gitCredentialLookup[gitUrl] = (UsernamePasswordGitCredentialDetails)gitCredential.Details;
                }

                // Registers every password as sensitive before the JSON containing them is built,
                // so they are masked in the task log.
                taskLog.WithSensitiveValues(gitCredentialLookup.Values.Select(v => v.Password.Value).ToArray());
                var customPropertiesJson = JsonConvert.SerializeObject(ArgoCDCustomPropertiesMapper.MapToDto(applications, gitCredentialLookup));
                // A fresh password for each command: the GUID's 16 bytes encode to a 24-character
                // base64 string, which is also masked because it is passed as a plain argument.
                var customPropertiesPassword = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                taskLog.WithSensitiveValues(customPropertiesPassword);
                var encryptedText = new AesEncryption(customPropertiesPassword).Encrypt(customPropertiesJson);
                // Calamari receives the encrypted JSON as a data file plus the file name and
                // password as arguments, which together let it decrypt the custom properties.
                commandBuilder.WithDataFile(encryptedText, CustomPropertiesFilename);
                commandBuilder.WithArgument("customPropertiesFile", CustomPropertiesFilename);
                commandBuilder.WithArgument("customPropertiesPassword", customPropertiesPassword);

                var inputPath = context.Variables.Get(SpecialVariables.Action.Git.InputPath) ?? string.Empty;
                commandBuilder.WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, (inputPath + "\n" + inputPath + "/**/*").Replace("//", "/"), false);
                commandBuilder.WithStagedPackageArgument();

                // The same builder, now carrying the variables, data file and arguments, is
                // returned through the executor as the step's command.
                return commandBuilder;
            }, cancellationToken, "Execute Argo Templating Step");
        }
    }
}
