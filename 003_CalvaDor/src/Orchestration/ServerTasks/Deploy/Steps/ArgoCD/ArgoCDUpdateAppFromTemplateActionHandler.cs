/*
 * Builds a server-side Calamari commit-to-Git command that substitutes variables into template
 * files and commits them to the repositories behind matching Argo CD applications. GetCommand
 * blocks on an async builder. The builder reads the pull-request toggle, derives the step
 * variables, and then opens a unit of work to look up applications by project, environment and
 * tenant slugs. For each directory-type source, it adds indexed Git URL, branch, subfolder and
 * credential variables, then sets the substitution target glob from the input path. A separate
 * toggle controls whether the step appears in the picker.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public class ArgoCDUpdateAppFromTemplateActionHandler : IActionHandler
    {
        readonly ArgoCdUpdateAppFromTemplateFeatureToggle argoCdUpdateAppFromTemplateFeatureToggle;
        readonly ArgoCDCreatePullRequestFeatureToggle argoCDCreatePullRequestFeatureToggle;
        readonly Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor;

        public ArgoCDUpdateAppFromTemplateActionHandler(
            ArgoCdUpdateAppFromTemplateFeatureToggle argoCdUpdateAppFromTemplateFeatureToggle,
            ArgoCDCreatePullRequestFeatureToggle argoCDCreatePullRequestFeatureToggle,
            Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor
            )
        {
            this.argoCdUpdateAppFromTemplateFeatureToggle = argoCdUpdateAppFromTemplateFeatureToggle;
            this.argoCDCreatePullRequestFeatureToggle = argoCDCreatePullRequestFeatureToggle;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public string Id => ArgoCDActionNames.UpdateArgoCDAppsFromTemplate;
        public string Name => "Update Argo CD App From Templates";
        public string Description => "Injects Octopus Variables to a template, and deploys to an existing Argo CD Application";

        public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";

        /// <summary>
        /// The toggle is checked synchronously every time this property is read, so the step's
        /// visibility follows the toggle's current state.
        /// </summary>
        public bool ShowInStepTemplatePickerUI => argoCdUpdateAppFromTemplateFeatureToggle.IsEnabled(CancellationToken.None).AsSync();

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;

        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            KubernetesConstants.KubernetesActionHandlerCategory,
            ActionHandlerCategory.Featured,
        };

        public System.Collections.Generic.IEnumerable<string>? Features => null;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // The step always runs on the server, whatever the step or action; this matches
            // CanRunOnDeploymentTarget returning false.
            return MachineSelection.RunOnServer;
        }

        public IActionHandlerCommand? GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // GetAwaiter().GetResult() rethrows the builder's own exception rather than an
            // AggregateException, so a KnownDeploymentFailureException reaches the caller
            // unchanged. No cancellation is possible here.
            return CreateCalamariCommandBuilder(context, taskLog, CancellationToken.None).GetAwaiter().GetResult();
        }

        async Task<IActionHandlerCommand> CreateCalamariCommandBuilder(IActionHandlerContext context, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var stepVariableFactory = new ArgoCDActionVariablesFactory();
            var createPullRequestFeatureToggle = await argoCDCreatePullRequestFeatureToggle.IsEnabled(cancellationToken);
            var stepVariables = stepVariableFactory.CreateArgoCDActionVariables(context.Variables, createPullRequestFeatureToggle);

            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariLegacy, KnownCalamariCommands.CommitToGit);
            // Adds the substitute-in-files feature to whatever features the action already
            // enables, so Calamari performs variable substitution on the templates before
            // committing.
            var enabledFeatures = string.Join(",", context.Variables.GetStrings(KnownVariables.Action.EnabledFeatures)
                .Concat(new[] { "Octopus.Features.SubstituteInFiles" }));

            commandBuilder.WithVariable(KnownVariables.Action.EnabledFeatures, string.Join(",", enabledFeatures));

            return await unitOfWorkExecutor.Value.Execute<IArgoCDApplicationRepository, IReadOnlyDocumentStore<SpaceGitCredential, string>, GitRepositoryCredentialLoader, ICalamariCommandBuilder>(async (appRepository, credentialStore, gitRepositoryCredentialLoader, ct) =>
            {
                // Sources from every matching application are flattened into one list. Only
                // directory sources are kept, so applications whose sources are all of other kinds
                // contribute nothing.
                var argoCDApplications = (await appRepository.GetApplications(stepVariables.ProjectSlug, stepVariables.EnvironmentSlug, stepVariables.TenantSlug, ct))
                    .SelectMany(app => app.ApplicationSources)
                    .ToList()
                    .OfType<ArgoCDDirectoryApplicationSource>()
                    .ToList();

                // This also fires when applications match but none has a directory source.
                if (!argoCDApplications.Any())
                {
                    throw new KnownDeploymentFailureException("Current configuration does not map to any Argo CD applications.");
                }

                // Each source gets its own variable set keyed by its position, so three sources
                // yield keys "0", "1" and "2".
                var index = 0;
                foreach (var applicationSource in argoCDApplications)
                {
                    var url = applicationSource.RepositoryUrl;
                    var indexName = $"{index++}"; //This could technically be anything as long as its referred to similarly in the CalamariCommand

                    commandBuilder.WithVariable(SpecialVariables.Action.Git.Url(indexName), url.ToString());
                    commandBuilder.WithVariable(SpecialVariables.Action.Git.BranchName(indexName), applicationSource.TargetRevision.ToString());
                    commandBuilder.WithVariable(SpecialVariables.Action.Git.SubFolder(indexName), applicationSource.Path.ToString());

		    // Looks up the credentialed repository for this source's URL, then loads its stored
		    // Git credential by id.
		    var repo = await gitRepositoryCredentialLoader.GetCredentialedRepository(url, taskLog, ct);
                    // The cast assumes a username/password credential; any other credential kind
                    // fails here with an InvalidCastException.
                    var credential = (UsernamePasswordGitCredentialDetails)(await credentialStore.GetAsync(repo.GitCredentialId.ToString(), ct)).Details;

                    commandBuilder.WithVariable(SpecialVariables.Action.Git.Username(indexName), credential.Username);
                    // Credentials are set per index, so sources in different repositories can
                    // authenticate separately.
                    commandBuilder.WithVariable(SpecialVariables.Action.Git.Password(indexName), credential.Password.Value);
                }

                var inputPath = context.Variables.Get(SpecialVariables.Action.Git.InputPath) ?? string.Empty;
                if (inputPath.EndsWith("/"))
                {
                    if (context.Variables.GetFlag(SpecialVariables.Action.Git.Recursive))
                    {
                        inputPath += "**/";
                    }

                    inputPath += "*";
                }

                commandBuilder.WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, inputPath);
                // Attaches the staged package, which supplies the template files that substitution
                // reads.
                commandBuilder.WithStagedPackageArgument();

                // The builder is returned through the unit-of-work executor, which is the result
                // that GetCommand hands back.
                return commandBuilder;
            }, cancellationToken, "Execute Argo Templating Step");
        }
    }
}
