using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ProcessTemplateVersionLoader : IProcessTemplateVersionLoader
    {
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public ProcessTemplateVersionLoader(
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.processTemplateVersionsDocumentStore = processTemplateVersionsDocumentStore;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        //This is the classic API that either will fetch all step referneces that it needs, or error if any are unshared or not found.
        public async Task<List<ProcessTemplateStepReference>> LoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Errors are collected first and only the first is rethrown, so one load path serves
            // both the throwing and the tolerant variant.
            var loadResult = await TryLoadProcessTemplateStepReferences(process, spaceId, cancellationToken);

            if (loadResult.MissingProcessTemplateVersions.Any())
            {
                var missing = loadResult.MissingProcessTemplateVersions.First();
                // Any new MissingReason value must get a case here, or it surfaces as
                // ArgumentOutOfRangeException.
                Exception ex = missing.Reason switch
                {
                    MissingReason.Unshared => new ProcessTemplateUnsharedException(missing.Slug, missing.StepName),
                    MissingReason.NotFound => new ProcessTemplateNotFoundException(missing.StepName),
                    _ => new ArgumentOutOfRangeException($"Unknown reason: {missing.Reason}")
                };

                throw ex;
            }

            return loadResult.ProcessTemplateStepReferences;
        }

        //This variant will attempt to load the references, but it will not throw when something is missing or unshared.
        //Instead, it will return both successful references and missing versions
        public async Task<ProcessTemplateVersionLoadResult> TryLoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var processTemplateStepReferences = new List<ProcessTemplateStepReference>();
            var missingProcessTemplateVersions = new List<MissingProcessTemplateVersion>();
            var processTemplateSteps = process.GetV1Steps().Where(step => step.IsProcessTemplateStep()).ToList();
            // Returning early avoids the project lookup when the process has no template steps.
            if (processTemplateSteps.Count == 0)
            {
                return new ProcessTemplateVersionLoadResult(processTemplateStepReferences, missingProcessTemplateVersions);
            }

            // Looked up once for the whole process, because the answer depends on the project, not
            // on each step.
            var isProcessFromTemplatedProject = await IsProcessFromTemplatedProject(process, cancellationToken);

            // This code runs asynchronously inside a loop, which will cause a slight slowdown, because C# will not be
            // able to take full advantage of the parallelism to wait if it gets blocked here. The parallelism that is
            // lost here is mostly small though since it is waiting for out of process calls to sql server (two per
            // iteration).
            foreach (var step in processTemplateSteps)
            {
                // Only the unshared and not-found exceptions are caught, so one bad step does not
                // stop the others; any other failure still propagates.
                try
                {
                    if (!isProcessFromTemplatedProject)
                    {
                        //If the the project is created from a template, then the project implicitly has access to
                        //all templates in the space.
                        await EnsureProcessTemplateIsShared(step, spaceId, cancellationToken);
                    }

                    var latest = await LoadLatestProcessTemplateVersion(step, cancellationToken);
                    processTemplateStepReferences.Add(new ProcessTemplateStepReference(latest, step));
                }
                catch (ProcessTemplateUnsharedException)
                {
                    // The step's slug is recorded so the caller can name the template in its
                    // message.
                    missingProcessTemplateVersions.Add(new MissingProcessTemplateVersion(
                        step.Name,
                        step.GetProcessTemplateSlug(),
                        MissingReason.Unshared));
                }
                catch (ProcessTemplateNotFoundException)
                {
                    missingProcessTemplateVersions.Add(new MissingProcessTemplateVersion(
                        step.Name,
                        step.GetProcessTemplateSlug(),
                        MissingReason.NotFound));
                }
            }
            return new ProcessTemplateVersionLoadResult(processTemplateStepReferences, missingProcessTemplateVersions);
        }

        async Task EnsureProcessTemplateIsShared(DeploymentStep step, SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Only the first share with the slug is checked; a null share is treated the same as
            // one not shared to this space.
            var share = await processTemplateShareDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .FirstOrDefaultAsync(s => s.ProcessTemplateSlug == step.GetProcessTemplateSlug(), cancellationToken);

            if (share == null || !share.IsSharedToSpace(spaceId))
            {
                throw new ProcessTemplateUnsharedException(step.GetProcessTemplateSlug(), step.Name);
            }
        }

        async Task<ProcessTemplateVersion> LoadLatestProcessTemplateVersion(DeploymentStep step, CancellationToken cancellationToken)
        {
            var versionsQuery = processTemplateVersionsDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(v => v.PublishedDate)
                .Where(v => v.ProcessTemplate.Slug == step.GetProcessTemplateSlug());

            var versionMask = step.GetProcessTemplateVersionMask();
            var queryableVersionMask = versionMask.TransformForQuery();

            // The "prerelease" mask takes the newest prerelease regardless of version number; any
            // other mask is a prefix match against stable versions only, so a transformed mask of
            // "1." matches "1.4" but never a prerelease.
            var latest = queryableVersionMask switch
            {
                "prerelease" => await versionsQuery.Where(v => v.IsPreRelease).FirstOrDefaultAsync(cancellationToken),
                _ => await versionsQuery.Where(v => !v.IsPreRelease && v.Version.StartsWith(queryableVersionMask)).FirstOrDefaultAsync(cancellationToken)
            };

            // No version matching the mask is reported as not found, even when the template itself
            // exists.
            if (latest == null)
            {
                throw new ProcessTemplateNotFoundException(step.Name);
            }

            return latest;
        }

        async Task<bool> IsProcessFromTemplatedProject(IProcess process, CancellationToken cancellationToken)
        {
            var projectId = process.GetProjectId();
            //We need to use the privileged document store for the GetAsync since the documents the process document store
            //has access to is randomised. Luckily we can use the process' ProjectId to load the project securely.
            var project = await projectDocumentStore.AsUserWithAllPermissions("We need to check if project is from template")
                .GetAsync(projectId.Value, cancellationToken);

            // A missing project counts as not templated, so the share check still applies.
            return project?.ProjectTemplateDetails != null;
        }

        /// <summary>
        /// Loads one exact version by slug and version; FirstAsync throws when it does not exist,
        /// unlike the lookups above.
        /// </summary>
        public async Task<ProcessTemplateVersion> LoadProcessTemplateVersionAsSystem(string slug, string version, CancellationToken cancellationToken)
        {
            var processTemplateVersion = await processTemplateVersionsDocumentStore
                .AsSystemRunner("This method is used to load process template versions post-release creation")
                .Query()
                .Where(v => v.ProcessTemplate.Slug == slug)
                .Where(v => v.Version == version)
                .FirstAsync(cancellationToken);

            return processTemplateVersion;
        }
    }
}
