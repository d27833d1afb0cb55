/*
 * Shares a project template either with every space or with a chosen list of spaces, keeping one
 * share record per template slug. Handle first checks the feature toggle and the licence. It then
 * validates the requested space ids against the space store and resolves the requested Git ref
 * against a fixed platform hub connection. Finally it branches into one of two private methods.
 * Both branches load the template by ref and slug, look up its share record by slug alone, and
 * then either add a new record or update the existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ShareProjectTemplateCommandHandler : IHandleCommand<ShareProjectTemplateCommand, ShareProjectTemplateResponse>
    {
        private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        private readonly IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
        private readonly IDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Spaces.Space, string> spaceDocumentStore;
        private readonly Core.Git.IGitRefResolver gitRefResolver;
        private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ShareProjectTemplateCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle, 
            IDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore, 
            IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
            IDocumentStore<Model.Spaces.Space, string> spaceDocumentStore, Core.Git.IGitRefResolver gitRefResolver, ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplateShareDocumentStore = projectTemplateShareDocumentStore;
            this.projectTemplateDocumentStore = projectTemplateDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        /// <summary>
        /// Order matters here: a disabled toggle surfaces as EntityNotFoundException before the
        /// licence check or any store access runs, and bad space ids are rejected before any share
        /// record is read or written.
        /// </summary>
        public async Task<ShareProjectTemplateResponse> Handle(ShareProjectTemplateCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project Templates feature toggle");
            }
            
            projectTemplatesLicenseChecker.CheckProjectTemplates();
            
            // Duplicates are removed only for this validation, while the individual branch below
            // receives the ids as sent. Ids are validated even when ShareToAllSpaces is set, so a
            // bad id fails the command in either branch.
            await ValidateSpaceIds(command.IndividuallySharedSpaceIds.Distinct().ToArray(), cancellationToken);

            // The template ref is always resolved against this one fixed connection id, never
            // against a value taken from the command.
            PlatformHubConnectionId templateRepository = "platformhubconnection".ToPlatformHubConnectionId();

            var gitRef = await gitRefResolver.Resolve(
                templateRepository,
                command.GitRef,
                cancellationToken
            );

            if (command.ShareToAllSpaces)
            {
                return await ShareProjectTemplateToAllSpaces(command.Slug, gitRef, cancellationToken);
            }

            return await ShareProjectTemplateToIndividualSpaces(command.Slug, gitRef, command.IndividuallySharedSpaceIds.ToList(), cancellationToken);
        }

        private async Task ValidateSpaceIds(CalvaDor.MessageContracts.Features.Spaces.SpaceId[] spaceIds, CancellationToken cancellationToken)
        {
            // An empty list skips the store query entirely, so sharing with no spaces never throws
            // here.
            if (spaceIds.Any())
            {
                var spaceIdStrings = spaceIds.Select(s => s.Value).ToArray();
                
                // One query fetches just the ids that exist. For example, asking for A and B when
                // only A exists returns [A], so B lands in nonExistentSpaceIds below and the
                // exception names it.
                var existingSpaceIds = await spaceDocumentStore.Query()
                    .Where(s => spaceIdStrings.Contains(s.Id))
                    .Select(x => x.Id)
                    .ToListAsync(cancellationToken);
                
                var nonExistentSpaceIds = spaceIds
                    .Where(spaceId => !existingSpaceIds.Contains(spaceId.Value))
                    .ToList();

                if (nonExistentSpaceIds.Any())
                {
                    throw new ControllerFriendlyArgumentException($"Invalid space IDs: {string.Join(", ", nonExistentSpaceIds)}");
                }
            }
        }

        private async Task<ShareProjectTemplateResponse> ShareProjectTemplateToAllSpaces(string slug, CalvaDor.MessageContracts.Git.GitRef gitRef, CancellationToken cancellationToken)
        {
            var projectTemplate = await projectTemplateDocumentStore.GetAsync(new ProjectTemplateIdentifier(gitRef, slug.ToProjectTemplateSlug()), cancellationToken);
            
            // Share records are matched on the slug alone, so the Git ref only decides which
            // template version is loaded above. FirstOrDefaultAsync takes a single record for the
            // slug.
            var existingSharedSpaces = await projectTemplateShareDocumentStore.Query()
                .Where(pts => pts.ProjectTemplateSlug == projectTemplate.Slug.ToString())
                .FirstOrDefaultAsync(cancellationToken);

            // With no record yet, a fresh id is allocated and the record is created with its
            // all-spaces flag set before it is added.
            if (existingSharedSpaces == null)
            {
                var id = await projectTemplateShareDocumentStore.AllocateId(cancellationToken);
                var shareRecordToAdd = new ProjectTemplateShare(id, projectTemplate.Slug.ToString(), true);
                shareRecordToAdd.ShareToAllSpaces();
                await projectTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);
                // No space lists come back for an all-spaces share, and only the flag carries the
                // result.
                return new ShareProjectTemplateResponse(Array.Empty<SpaceId>(),
                    Array.Empty<SpaceId>(), shareRecordToAdd.SharedToAllSpaces);
            }
            
            // An existing record, including one that listed individual spaces, is switched to all
            // spaces and written back with Update rather than Add.
            existingSharedSpaces.ShareToAllSpaces();
            
            await projectTemplateShareDocumentStore.Update(existingSharedSpaces, cancellationToken);
            
            //We deliberately return an empty response since there is no actual space information
            //recorded in the database.
            return new ShareProjectTemplateResponse(Array.Empty<SpaceId>(), Array.Empty<SpaceId>(), existingSharedSpaces.SharedToAllSpaces);
        }

        /// <summary>
        /// Uses the same template and share lookup as the all-spaces branch, but records the given
        /// space ids instead of the all-spaces flag.
        /// </summary>
        private async Task<ShareProjectTemplateResponse> ShareProjectTemplateToIndividualSpaces(string slug, CalvaDor.MessageContracts.Git.GitRef gitRef, List<SpaceId> spaceIds, CancellationToken cancellationToken)
        {
            var projectTemplate = await projectTemplateDocumentStore.GetAsync(new ProjectTemplateIdentifier(gitRef, slug.ToProjectTemplateSlug()), cancellationToken);
            
            var existingSharedSpaces = await projectTemplateShareDocumentStore.Query()
                .Where(pts => pts.ProjectTemplateSlug == projectTemplate.Slug.ToString())
                .FirstOrDefaultAsync(cancellationToken);

            if (existingSharedSpaces == null)
            {
                var id = await projectTemplateShareDocumentStore.AllocateId(cancellationToken);
                var shareRecordToAdd = new ProjectTemplateShare(id, projectTemplate.Slug.ToString(), false);
                shareRecordToAdd.ShareToSpaces(spaceIds);
                await projectTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);
                // For a new record every requested id counts as newly shared and none as unshared.
                return new ShareProjectTemplateResponse(spaceIds.ToArray(), Array.Empty<SpaceId>(), shareRecordToAdd.SharedToAllSpaces);
            }
            
            // For an existing record ShareToSpaces returns the changes it applied, which become
            // the shared and unshared lists in the response. The all-spaces flag in the response
            // is false on this path.
            var changes = existingSharedSpaces.ShareToSpaces(spaceIds);
            
            await projectTemplateShareDocumentStore.Update(existingSharedSpaces, cancellationToken);
            
            return new ShareProjectTemplateResponse(changes.IndividuallySharedSpaceIds, changes.IndividuallyUnsharedSpaceIds, false);
        }
    }
}
