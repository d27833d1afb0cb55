/*
 * Adds Git details to a step deployment analytics event, but only for actions that use an external
 * or project Git repository, or Helm values from the project repository. It loads the release and
 * project, asks GitManifestDataExtractor for the action's Git details, and copies them onto the
 * event. The URL, commit and ref are anonymized before they are stored. When a URL and a Git
 * credential id are both present, it also loads the credential and records how its repository
 * restrictions treat that URL.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.Enhancers
{
    public class GitRepositorySourceEventEnhancer : IEnhanceStepDeploymentEvent
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;

        public GitRepositorySourceEventEnhancer(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore)
        {
            this.projectStore = projectStore;
            this.releaseStore = releaseStore;
            this.gitCredentialStore = gitCredentialStore;
        }

        public async Task Enhance(Deployment deployment, BehaviouralAnalyticsEvent analyticsEvent, DeploymentAction deploymentAction, CancellationToken cancellationToken)
        {
            // If the action matches none of the three Git kinds, the event is left untouched and
            // no store reads happen.
            if (!deploymentAction.IsExternalRepositoryGitResourceAction() &&
                !deploymentAction.IsProjectRepositoryGitResourceAction() &&
                !deploymentAction.IsHelmValuesProjectRepositoryAction())
            {
                return;
            }

            var release = await releaseStore.GetAsync(deployment.ReleaseId, cancellationToken);
            var project = await projectStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
            // Null details means no properties are added, even though the release and project have
            // already been loaded by this point.
            var actionDetails = GitManifestDataExtractor.GetGitActionDetails(release, project, deploymentAction);

            if (actionDetails != null)
            {
                analyticsEvent.SetEventProperty("Path Count", actionDetails.PathCount.ToString());
                analyticsEvent.SetEventProperty("Glob Paths Used", actionDetails.GlobPathsUsed);
                analyticsEvent.SetEventProperty("Variables In Paths", actionDetails.VariablesInPaths.ToString());

                if (actionDetails.CredentialType is not null)
                {
                    analyticsEvent.SetEventProperty("Git Credential Type", actionDetails.CredentialType.Value.ToString());
                }

                if (actionDetails.Url is not null)
                {
                    analyticsEvent.SetAnonymizedEventProperty("Git Url", actionDetails.Url);

                    // The restriction check sits inside the URL branch because it needs the URL.
                    // If the credential is not found, the property is simply left out.
                    if (actionDetails.GitCredentialId is not null)
                    {
                        var credential = await gitCredentialStore.GetOrNullAsync(actionDetails.GitCredentialId.Value, cancellationToken);
                        if (credential is not null)
                        {
                            var repositoryRestrictionValue = GetRepositoryRestrictionValue(credential, actionDetails.Url);
                            analyticsEvent.SetEventProperty("Git Credential Repository Restriction", repositoryRestrictionValue);
                        }
                    }
                }

                if (actionDetails.GitSource is not null)
                {
                    analyticsEvent.SetEventProperty("Git Source", actionDetails.GitSource);
                }

                // There may be no primary reference. If there is one, its commit and ref are each
                // optional, but Repository Source is always set.
                var primaryReference = actionDetails.GetPrimaryGitReference();
                if (primaryReference is not null)
                {
                    if (primaryReference.Commit is not null)
                    {
                        analyticsEvent.SetAnonymizedEventProperty("Git Commit", primaryReference.Commit);
                    }

                    if (primaryReference.Ref is not null)
                    {
                        analyticsEvent.SetAnonymizedEventProperty("Git Reference", primaryReference.Ref);
                    }

                    analyticsEvent.SetEventProperty("Git Repository Source", primaryReference.RepositorySource);
                }
            }
        }

        /// <summary>
        /// Gives one of three labels. "NoRestrictions" means restrictions are disabled, whatever
        /// the URL. "Blocked" means they are enabled and reject the parsed URL. "Matched" covers
        /// everything else. The Enabled check comes first, so the URL is only parsed into a Uri
        /// when restrictions are on.
        /// </summary>
        static string GetRepositoryRestrictionValue(SpaceGitCredential credential, string url)
        {
            if (credential.RepositoryRestrictions.Enabled is false)
                return "NoRestrictions";

            if (credential.RepositoryRestrictions.CanUseForRepository(new Uri(url)) is false)
                return "Blocked";

            return "Matched";
        }
    }
}
