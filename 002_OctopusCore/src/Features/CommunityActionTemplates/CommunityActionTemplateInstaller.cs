/*
 * Turns a stored community action template into an ActionTemplate in the current space. Install
 * creates a new linked copy and Update refreshes the copy already linked. Both public methods
 * follow the same path: open one ReadCommitted transaction, load the community template, find the
 * installed copy by CommunityActionTemplateId, fill its fields from the OctopusProjectFeed through
 * ActionTemplateUpdater, run the caller's validation delegate, store an audit event and commit.
 * CommitAsync is the last awaited call, so any exception thrown earlier leaves the transaction
 * disposed without a commit. Callers learn of failures through the three exception types declared
 * after the class, which carry the template name or the validation result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    public class CommunityActionTemplateInstaller
    {
        /// <summary>
        /// Lazy, so the space partition is resolved only on the first .Value access inside Install
        /// or Update; it supplies the space id stamped on the new template and on each event.
        /// </summary>
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly IAttachmentStore attachmentStore;

        public CommunityActionTemplateInstaller(Lazy<ISpacePartition> spacePartition, IOctopusRelationalStore store, IEventStore eventStore, IAttachmentStore attachmentStore)
        {
            this.spacePartition = spacePartition;
            this.store = store;
            this.eventStore = eventStore;
            this.attachmentStore = attachmentStore;
        }

        public virtual async Task<ActionTemplate?> Install(string id, Func<ActionTemplate, ValidationResult> validateModel, CancellationToken cancellationToken)
        {
            // The reads, the insert or update and the duplicate check all go through this one
            // executor, so they see one consistent transaction until CommitAsync.
            using var spaceQueryExecutor = await store.BeginTransactionAsync("CommunityActionTemplateInstaller.Install", cancellationToken, System.Data.IsolationLevel.ReadCommitted);

            var spaceId = spacePartition.Value.GetSpaceId<ActionTemplate>();
            var communityActionTemplate = await spaceQueryExecutor.LoadAsync<CommunityActionTemplate>(id, cancellationToken);

            // This check keeps a community template from being installed twice in the same space;
            // a second Install throws instead of inserting another linked copy.
            if (await IsAlreadyInstalled(communityActionTemplate, spaceQueryExecutor, cancellationToken))
                throw new TemplateAlreadyInstalledException(communityActionTemplate.Name);

            // Loaded before any id is allocated, because ActionTemplateUpdater needs the feed; a
            // space with no OctopusProjectFeed throws EntityNotFoundException here and nothing is
            // written.
            var octopusProjectFeed = await GetOctopusProjectFeed(spaceQueryExecutor, cancellationToken);

            var actionTemplateId = await spaceQueryExecutor.AllocateIdAsync<ActionTemplate, string>(cancellationToken);
            var actionTemplate = new ActionTemplate(spaceId, actionTemplateId.ToActionTemplateId(), communityActionTemplate.Name, communityActionTemplate.ActionType);
            actionTemplate.LinkTo(communityActionTemplate);

            ActionTemplateUpdater.Update(octopusProjectFeed, actionTemplate, communityActionTemplate);

            // Validation runs after the updater has filled the template, so the caller's rules
            // check the final content; a failure throws before InsertAsync and nothing is saved.
            var validationResult = validateModel(actionTemplate);

            if (!validationResult.IsValid)
                throw new TemplateValidationException(validationResult);

            await spaceQueryExecutor.InsertAsync(actionTemplate, cancellationToken);

            // The event text reads as the type's display name, a space, a reference to the
            // template by name and id, then "was created".
            await eventStore.StoreAsync(Event.Build(EventCategory.Created, spaceId)
                .Append(actionTemplate.GetType().DisplayName())
                .Append(" ")
                .AppendReference(actionTemplate.Name, actionTemplate.Id)
                .Append(" was created")
                .ForModel(actionTemplate), cancellationToken);

            // Committing last means the insert becomes visible only after validation and event
            // storage have both succeeded.
            await spaceQueryExecutor.CommitAsync(cancellationToken);
            return actionTemplate;
        }

        public virtual async Task<ActionTemplate?> Update(string id, Func<ActionTemplate, ValidationResult> validateModel, CancellationToken cancellationToken)
        {
            using var spaceQueryExecutor = await store.BeginTransactionAsync("CommunityActionTemplateInstaller.Update", cancellationToken, System.Data.IsolationLevel.ReadCommitted);

            var spaceId = spacePartition.Value.GetSpaceId<ActionTemplate>();
            var communityActionTemplate = await spaceQueryExecutor.LoadAsync<CommunityActionTemplate>(id, cancellationToken);
            // SingleOrDefault gives null when no template in the space is linked to this community
            // template, and throws if more than one is.
            var actionTemplate = await GetInstalledActionTemplateFor(communityActionTemplate, spaceQueryExecutor, cancellationToken);

            if (actionTemplate == null)
                throw new TemplateNotInstalledException(communityActionTemplate.Name);

            // Called while actionTemplate still holds its installed content, before
            // ActionTemplateUpdater overwrites it below.
            await StoreCurrentActionTemplate.Run(actionTemplate, spaceQueryExecutor, attachmentStore, cancellationToken);

            var octopusProjectFeed = await GetOctopusProjectFeed(spaceQueryExecutor, cancellationToken);
            ActionTemplateUpdater.Update(octopusProjectFeed, actionTemplate, communityActionTemplate);

            var validationResult = validateModel(actionTemplate);

            if (!validationResult.IsValid)
                throw new TemplateValidationException(validationResult);

            // Unlike Install, the event is stored before the row is updated; both still happen
            // before CommitAsync, so a validation failure above stores neither.
            await eventStore.StoreAsync(Event.Build(EventCategory.Modified, spaceId)
                .Append(actionTemplate.GetType().DisplayName())
                .Append(" ")
                .AppendReference(actionTemplate.Name, actionTemplate.Id)
                .Append(" was modified")
                .ForModel(actionTemplate), cancellationToken);

            spaceQueryExecutor.Update(actionTemplate);

            await spaceQueryExecutor.CommitAsync(cancellationToken);
            return actionTemplate;
        }

        /// <summary>
        /// Queries as a user with all permissions, so the lookup does not depend on the caller's
        /// rights; the first feed of type OctopusProject is taken, and a result that is not an
        /// OctopusProjectFeed is cast to null and raises EntityNotFoundException like a missing
        /// feed.
        /// </summary>
        private async Task<OctopusProjectFeed> GetOctopusProjectFeed(IOctopusQueryExecutor spaceQueryExecutor, CancellationToken cancellationToken)
        {
            return await spaceQueryExecutor.AsUserWithAllPermissions()
                    .Query<Feed>()
                    .Where(f => f.FeedType == Octopus.Core.Packages.FeedType.OctopusProject)
                    .FirstOrDefaultAsync(cancellationToken) as OctopusProjectFeed
                ?? throw new Model.Exceptions.EntityNotFoundException("Could not find first feed of type OctopusProject in space");
        }

        /// <summary>
        /// True when any template in the space carries this community template's id.
        /// </summary>
        static async Task<bool> IsAlreadyInstalled(CommunityActionTemplate communityActionTemplate, IReadQueryExecutor spaceQueryExecutor, CancellationToken cancellationToken)
        {
            return await TemplatesMatchingId(communityActionTemplate, spaceQueryExecutor).AnyAsync(cancellationToken);
        }

        static async Task<ActionTemplate?> GetInstalledActionTemplateFor(CommunityActionTemplate communityActionTemplate, IReadQueryExecutor spaceQueryExecutor, CancellationToken cancellationToken)
        {
            return await TemplatesMatchingId(communityActionTemplate, spaceQueryExecutor).AsAsyncEnumerable(cancellationToken).SingleOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Shared filter for the duplicate check and the Update lookup; it queries the executor
        /// passed in, so both run inside the caller's transaction.
        /// </summary>
        static IQueryable<ActionTemplate> TemplatesMatchingId(CommunityActionTemplate communityActionTemplate, IReadQueryExecutor spaceQueryExecutor)
        {
            return spaceQueryExecutor.Query<ActionTemplate>().Where(x => x.CommunityActionTemplateId == communityActionTemplate.Id);
        }
    }

    /// <summary>
    /// Thrown by Update when no template in the space is linked to the community template;
    /// TemplateName holds the community template's name for messages.
    /// </summary>
    public class TemplateNotInstalledException : Exception
    {
        public TemplateNotInstalledException(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; }
    }

    /// <summary>
    /// Thrown by Install when a linked copy already exists; the install command handler turns it
    /// into a DomainException.
    /// </summary>
    public class TemplateAlreadyInstalledException : Exception
    {
        public TemplateAlreadyInstalledException(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; }
    }

    /// <summary>
    /// Thrown by Install and Update when the validation delegate reports errors; the full
    /// ValidationResult is kept so each error message can be shown.
    /// </summary>
    public class TemplateValidationException : Exception
    {
        public TemplateValidationException(ValidationResult validationResult)
        {
            ValidationResult = validationResult;
        }

        public ValidationResult ValidationResult { get; }
    }
}
