/*
 * Builds the command for a deployment step that updates Argo CD application image tags using the
 * legacy Calamari flavour. GetCommand blocks on an async builder. The builder first sets whether
 * to open a pull request, then, inside a unit of work, loads the matching Argo CD applications and
 * resolves a Git credential for each distinct repository URL. It serialises the applications and
 * credentials to JSON, encrypts that with a one-off password, and attaches it to the command as a
 * data file, passing the file name and password as arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.FeatureToggles;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Shared.Security;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public partial class ArgoCDUpdateApplicationImageTagsActionHandler : IActionHandler
    {
        public ArgoCDUpdateApplicationImageTagsActionHandler(
            ArgoCDIntegrationEapFeatureToggle stepFeatureToggle,
            ArgoCDCreatePullRequestFeatureToggle argoCDCreatePullRequestFeatureToggle,
            Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor
            )
        {
            this.stepFeatureToggle = stepFeatureToggle;
            this.argoCDCreatePullRequestFeatureToggle = argoCDCreatePullRequestFeatureToggle;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public string Id => ArgoCDActionNames.UpdateArgoCDApplicationImageTags;
        public string Name => "Update Argo CD Application Image Tags";
        public string Description => string.Empty;
        public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";
        /// <summary>
        /// Blocks on the asynchronous toggle check each time the property is read, so the step
        /// shows in the picker only while the toggle is enabled.
        /// </summary>
        public bool ShowInStepTemplatePickerUI => stepFeatureToggle.IsEnabled().AsSync();
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;
        public ActionHandlerCategory[] Categories => new[] {ActionHandlerCategory.BuiltInStep, KubernetesConstants.ArgoCDActionHandlerCategory, KubernetesConstants.KubernetesActionHandlerCategory, ActionHandlerCategory.Featured};

        public IEnumerable<string> Features => new[] {
            "Update image tags in your manifests",
            "Commit the changes to Git for Argo CD to deploy"
        };

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // The interface method is synchronous, so the async builder is run to completion here
            // with no cancellation.
            return CreateCalamariCommandBuilder(context, taskLog, CancellationToken.None).GetAwaiter().GetResult();
        }

        private async Task<IActionHandlerCommand> CreateCalamariCommandBuilder(IActionHandlerContext context, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var stepVariableFactory = new ArgoCDActionVariablesFactory();
            var isPullRequestFeatureEnabled = await argoCDCreatePullRequestFeatureToggle.IsEnabled(cancellationToken);
            var stepVariables = stepVariableFactory.CreateArgoCDActionVariables(context.Variables, isPullRequestFeatureEnabled);
            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariLegacy, KnownCalamariCommands.UpgradeArgoCDAppImages);
            // The pull-request choice uses both the feature toggle and the current environment. It
            // is logged and passed to Calamari as "True" or "False", since bool.ToString with the
            // invariant culture gives those strings.
            var createPullRequest = ArgoCDActionHandlerHelper.ShouldCreatePullRequestForCurrentEnvironment(context, isPullRequestFeatureEnabled);
            taskLog.Verbose(createPullRequest ? "Creating pull requests for changes in this environment" : "Committing directly to branch for changes in this environment");
            commandBuilder.WithVariable(SpecialVariables.Action.ArgoCD.PullRequest.Create, createPullRequest.ToString(CultureInfo.InvariantCulture));

            return await unitOfWorkExecutor.Value.Execute<IArgoCDApplicationRepository, IReadOnlyDocumentStore<Core.Model.GitCredentials.Spaces.SpaceGitCredential, string>, GitRepositoryCredentialLoader, ICalamariCommandBuilder>(async (appRepository, credentialStore, gitRepositoryCredentialLoader, ct) =>
            {
                // Applications are selected by the project, environment and tenant slugs taken
                // from the step variables.
                var applications = await appRepository.GetApplications(stepVariables.ProjectSlug, stepVariables.EnvironmentSlug, stepVariables.TenantSlug, ct);
                // Distinct drops repeated repository URLs, so each repository's credential is
                // loaded once even when several application sources share it.
                var uris = applications.SelectMany(app => app.ApplicationSources).ToList().Select(s => s.RepositoryUrl).Distinct();
                var gitCredentialLookup = new Dictionary<Uri, UsernamePasswordGitCredentialDetails>();
                foreach (var gitUrl in uris)
                {
                    var result = await gitRepositoryCredentialLoader.GetCredentialedRepository(gitUrl, taskLog, ct);
                    var credential = await credentialStore.GetAsync(result.GitCredentialId.ToString(), ct);
                    // The cast requires the stored credential details to be username and password
                    // details.
                    gitCredentialLookup[gitUrl] = (UsernamePasswordGitCredentialDetails)credential.Details;
                }

                // Every loaded Git password is registered as sensitive before the credentials are
                // serialised, so the task log masks it if it ever appears.
                taskLog.WithSensitiveValues(gitCredentialLookup.Values.Select(v => v.Password.Value).ToArray());

                var customPropertiesStringData = JsonConvert.SerializeObject(ArgoCDCustomPropertiesMapper.MapToDto(applications, gitCredentialLookup));
                // Builds a fresh random password for each command from the 16 bytes of a new GUID.
                // Base64 turns those 16 bytes into 24 characters.
                var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

                // Marks the password as sensitive before it is added as a command argument.
                taskLog.WithSensitiveValues(password);
                var encryptedData = new AesEncryption(password).Encrypt(customPropertiesStringData);

                // The encrypted JSON goes in as a data file. Its name and the password follow as
                // arguments so Calamari can find and decrypt it.
                commandBuilder.WithDataFile(encryptedData, CustomPropertiesFilename);
                commandBuilder.WithArgument("customPropertiesFile", CustomPropertiesFilename);
                commandBuilder.WithArgument("customPropertiesPassword", password);
                return commandBuilder;
            }, cancellationToken, "Update Argo CD App Images");
        }
    }
}
