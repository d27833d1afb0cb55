/*
 * Records which spaces a process template is shared with. The command's space ids are first
 * checked against every stored space. Then its git ref is resolved through the fixed Platform Hub
 * connection id, and the template is loaded at that ref by slug. Sharing state lives in a
 * ProcessTemplateShare document, found by template slug alone as the first match; it is created
 * with a newly allocated id when absent and otherwise updated in place. The ShareToAllSpaces flag
 * chooses between marking the record as shared to all spaces and applying an individual space
 * list. The response reports individually shared and unshared ids plus the all-spaces flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class ShareProcessTemplateToManySpacesBffCommandHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
                                                                   IDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore,
                                                                   IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
                                                                   IDocumentStore<Space, string> spaceDocumentStore,
                                                                   IGitRefResolver gitRefResolver,
                                                                   ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        : IHandleCommand<ShareProcessTemplateToManySpacesBffCommand, ShareProcessTemplateToManySpacesBffResponse>
    {
        public async Task<ShareProcessTemplateToManySpacesBffResponse> Handle(ShareProcessTemplateToManySpacesBffCommand command, CancellationToken cancellationToken)
        {
            // A disabled toggle is reported as not found, the same as a missing entity.
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Blueprints toggle");
            }

            processTemplatesLicenseChecker.CheckProcessTemplates();

            // Ids are checked even when ShareToAllSpaces is set, so one unknown id fails either
            // mode. Duplicates are removed only for this check.
            await ValidateSpaceIds(command.IndividuallySharedSpaceIds.Distinct().ToArray(), cancellationToken);

            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            // The resolved ref is used only to load the template; the share record lookup does not
            // involve the ref.
            var resolvedGitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

            if (command.ShareToAllSpaces)
            {
                return await ShareProcessTemplateToAllSpaces(command.Slug, resolvedGitRef, cancellationToken);
            }

            // The individual path receives the ids exactly as sent in the command, duplicates
            // included.
            return await ShareProcessTemplateToIndividualSpaces(command.Slug, resolvedGitRef, command.IndividuallySharedSpaceIds.ToList(), cancellationToken);
        }

        /// <summary>
        /// Loads all spaces and collects each requested id that matches no space's converted Id; an
        /// empty input passes. For example, one missing id gives "The following space could not be
        /// found: " followed by that id. Two or more missing ids switch the wording to "spaces" and
        /// are joined with ", ".
        /// </summary>
        async Task ValidateSpaceIds(SpaceId[] spaceIds, CancellationToken cancellationToken)
        {
            var allSpaces = await spaceDocumentStore.Query().ToListAsync(cancellationToken);
            var spaceIdsNotInSpacesList = spaceIds.Where(spaceId => allSpaces.All(space => space.Id.ToSpaceId() != spaceId)).ToList();

            if (spaceIdsNotInSpacesList.Count > 0)
            {
                throw new EntityNotFoundException(
                    "The following space"
                    + (spaceIdsNotInSpacesList.Count > 1 ? "s" : "")
                    + " could not be found: "
                    + string.Join(", ", spaceIdsNotInSpacesList));
            }
        }

        /// <summary>
        /// The template is loaded to obtain its Slug, and that Slug keys the share lookup. The slug
        /// passed in is only used to load the template.
        /// </summary>
        async Task<ShareProcessTemplateToManySpacesBffResponse> ShareProcessTemplateToAllSpaces(string slug,
                                                                                                GitRef gitRef,
                                                                                                CancellationToken cancellationToken)
        {
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, slug), cancellationToken);

            // Process templates don't always have an existing ProcessTemplateShare document.
            // Client side, this is coerced to sharing to all spaces
            var existingSharedSpaces = await processTemplateShareDocumentStore.Query()
                                                                              .FirstOrDefaultAsync(
                                                                                  pts => pts.ProcessTemplateSlug == processTemplate.Slug,
                                                                                  cancellationToken);
            // With no share record, a new one is created with the all-spaces flag already true,
            // and ShareToAllSpaces is still called before it is added. The response has empty
            // shared and unshared lists.
            if (existingSharedSpaces == null)
            {
                var processTemplateShareRecordId = await processTemplateShareDocumentStore.AllocateId(cancellationToken);
                var shareRecordToAdd = new ProcessTemplateShare(processTemplateShareRecordId, processTemplate.Slug, true);
                shareRecordToAdd.ShareToAllSpaces();

                await processTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);

                return new ShareProcessTemplateToManySpacesBffResponse([], [], shareRecordToAdd.SharedToAllSpaces);
            }

            // An existing record is switched to all spaces and saved. The response lists no
            // individual changes, whatever the record held before.
            existingSharedSpaces.ShareToAllSpaces();

            // Update the individually shared spaces on the share document
            await processTemplateShareDocumentStore.Update(existingSharedSpaces, cancellationToken);

            return new ShareProcessTemplateToManySpacesBffResponse([], [], existingSharedSpaces.SharedToAllSpaces);
        }

        /// <summary>
        /// Applies the given ids to the template's share record through ShareToSpaces. The record
        /// is created if none matches the template's slug.
        /// </summary>
        async Task<ShareProcessTemplateToManySpacesBffResponse> ShareProcessTemplateToIndividualSpaces(string slug,
                                                                                                       GitRef gitRef,
                                                                                                       List<SpaceId> spaceIds,
                                                                                                       CancellationToken cancellationToken)
        {
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, slug), cancellationToken);

            // Process templates don't always have an existing ProcessTemplateShare document.
            // If they already share to all spaces then there will be no individually shared spaces
            // Client side, this is coerced to sharing to all spaces
            var sharedSpacesRecord = await processTemplateShareDocumentStore.Query()
                                                                     .FirstOrDefaultAsync(
                                                                         pts => pts.ProcessTemplateSlug == processTemplate.Slug,
                                                                         cancellationToken);

            if (sharedSpacesRecord == null)
            {
                var processTemplateShareRecordId = await processTemplateShareDocumentStore.AllocateId(cancellationToken);

                // A new record starts with the all-spaces flag false, and the result of its first
                // ShareToSpaces call is not used. So the response carries empty change lists and
                // that false flag.
                var shareRecordToAdd = new ProcessTemplateShare(processTemplateShareRecordId, processTemplate.Slug, false);
                shareRecordToAdd.ShareToSpaces(spaceIds);

                await processTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);

                return new ShareProcessTemplateToManySpacesBffResponse([], [], shareRecordToAdd.SharedToAllSpaces);
            }

            // For an existing record, ShareToSpaces returns the individually shared and unshared
            // ids. These are saved with the record and passed back with the all-spaces flag fixed
            // at false.
            var changes = sharedSpacesRecord.ShareToSpaces(spaceIds);

            // Update the individually shared spaces on the share document
            await processTemplateShareDocumentStore.Update(sharedSpacesRecord, cancellationToken);

            return new ShareProcessTemplateToManySpacesBffResponse(changes.IndividuallySharedSpaceIds, changes.IndividuallyUnsharedSpaceIds, false);
        }
    }
}
