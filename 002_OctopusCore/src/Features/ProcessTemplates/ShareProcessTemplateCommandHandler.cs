/*
 * Shares a process template either with every space or with a listed set of spaces, and keeps the
 * result in a share document found by template slug. Handle calls the license checker, confirms
 * each listed space exists, and resolves the command's Git ref through a fixed platform hub
 * connection id. It then branches on ShareToAllSpaces. Both branches load the template at that
 * ref, then either allocate and add a new share record or change and update the existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ShareProcessTemplateCommandHandler : IHandleCommand<ShareProcessTemplateCommand, ShareProcessTemplateResponse>
    {
        /// <summary>
        /// Share records are looked up by ProcessTemplateSlug alone, so a share made through one
        /// Git ref is the same record found through any other ref.
        /// </summary>
        readonly IDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;
        readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public ShareProcessTemplateCommandHandler(IDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore,
                IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
                IDocumentStore<Space, string> spaceDocumentStore,
                IGitRefResolver gitRefResolver,
                ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<ShareProcessTemplateResponse> Handle(ShareProcessTemplateCommand command, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            
            // Space ids are checked even when ShareToAllSpaces is set, so an unknown id fails the
            // command in either mode. Distinct uses SpaceId's own equality and only trims the
            // query input; the individual branch later receives the original list.
            await ValidateSpaceIds(command.IndividuallySharedSpaceIds.Distinct().ToArray(), cancellationToken);

            // The ref is resolved against this fixed connection id rather than one taken from the
            // command, which turns the caller's unknown ref into the concrete GitRef used to load
            // the template.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var requestGitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

            if (command.ShareToAllSpaces)
            {
                return await ShareProcessTemplateToAllSpaces(command.Slug, requestGitRef, cancellationToken);
            }

            return await ShareProcessTemplateToIndividualSpaces(command.Slug, requestGitRef, command.IndividuallySharedSpaceIds.ToList(),
                                                                cancellationToken);
        }

        /// <summary>
        /// Fetches the ids of stored spaces whose Id is in the list, matching on the string Value,
        /// and throws ArgumentException naming the first requested id that is not found. An empty
        /// array finds nothing and passes. For example, ids A and B with only A stored gives
        /// existing [A], and B fails.
        /// </summary>
        async Task ValidateSpaceIds(SpaceId[] spaceIds, CancellationToken cancellationToken)
        {
            var spaceIdStrings = spaceIds.Select(s => s.Value).ToArray();
            var existingSpaceIds = await spaceDocumentStore.Query().Where(s => spaceIdStrings.Contains(s.Id)).Select(s => s.Id).ToListAsync(cancellationToken);

            var missingSpaceId = spaceIds.FirstOrDefault(spaceId => !existingSpaceIds.Contains(spaceId.Value));
            if (missingSpaceId != null)
            {
                throw new ArgumentException($"Space '{missingSpaceId.Value}' does not exist.");
            }
        }

        /// <summary>
        /// Adds a record when none exists for the slug; otherwise it calls ShareToAllSpaces on the
        /// existing record and updates it. Either way the reply lists no individual shared or
        /// unshared spaces, only the flag read back from the record.
        /// </summary>
        async Task<ShareProcessTemplateResponse> ShareProcessTemplateToAllSpaces(string slug, GitRef gitRef, CancellationToken cancellationToken)
        {
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, slug), cancellationToken);

            var existingSharedSpaces = await processTemplateShareDocumentStore
                                             .Query()
                                             .FirstOrDefaultAsync(pts => pts.ProcessTemplateSlug == processTemplate.Slug, cancellationToken);

            if (existingSharedSpaces == null)
            {
                var shareRecordToAdd = new ProcessTemplateShare(await processTemplateShareDocumentStore.AllocateId(cancellationToken),
                    processTemplate.Slug, sharedToAllSpaces: true);
                shareRecordToAdd.ShareToAllSpaces();

                await processTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);

                return new ShareProcessTemplateResponse([], [], shareRecordToAdd.SharedToAllSpaces);
            }

            existingSharedSpaces.ShareToAllSpaces();

            await processTemplateShareDocumentStore.Update(existingSharedSpaces, cancellationToken);

            return new ShareProcessTemplateResponse([], [], existingSharedSpaces.SharedToAllSpaces);
        }

        /// <summary>
        /// For a new record, the reply reports every requested id as shared and none as unshared.
        /// For an existing record, it reports only the two arrays returned by ShareToSpaces, and
        /// false for the all-spaces flag instead of reading the record back.
        /// </summary>
        async Task<ShareProcessTemplateResponse> ShareProcessTemplateToIndividualSpaces(string slug, GitRef gitRef, List<SpaceId> spaceIds, CancellationToken cancellationToken)
        {
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, slug), cancellationToken);

            var existingShareRecord = await processTemplateShareDocumentStore
                                            .Query()
                                            .FirstOrDefaultAsync(pts => pts.ProcessTemplateSlug == processTemplate.Slug, cancellationToken);

            if (existingShareRecord == null)
            {
                var shareRecordToAdd = new ProcessTemplateShare(await processTemplateShareDocumentStore.AllocateId(cancellationToken),
                    processTemplate.Slug, sharedToAllSpaces: false);
                shareRecordToAdd.ShareToSpaces(spaceIds);

                await processTemplateShareDocumentStore.Add(shareRecordToAdd, cancellationToken);

                return new ShareProcessTemplateResponse([.. spaceIds], [], shareRecordToAdd.SharedToAllSpaces);
            }

            // The returned change set holds IndividuallySharedSpaceIds and
            // IndividuallyUnsharedSpaceIds, and only those two arrays go into the reply, not the
            // record's full space list.
            var shareChanges = existingShareRecord.ShareToSpaces(spaceIds);

            await processTemplateShareDocumentStore.Update(existingShareRecord, cancellationToken);

            return new ShareProcessTemplateResponse(shareChanges.IndividuallySharedSpaceIds, shareChanges.IndividuallyUnsharedSpaceIds, false);
        }
    }
}
