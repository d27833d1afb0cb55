/*
 * Installs a community action template into the current space as a linked ActionTemplate, or
 * refreshes an installed copy from its community source. Both public methods follow the same path
 * inside one transaction. They load the community template by id and look for an installed
 * ActionTemplate through its CommunityActionTemplateId column. They then fill the template from
 * the community source and the space's project feed through ActionTemplateUpdater, run the
 * caller's validator, store an event and commit. Failures are thrown as the three exception types
 * below, which carry the template name or the validation result for the caller to turn into a
 * response.
 */
using System;
using System.Linq;
using FluentValidation.Results;
using Nevermore;
using Octopus.Core.Features.CommunityActionTemplates;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Results;
using CalvaDor.Web.Api.Rules;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class CommunityActionTemplateInstaller
    {
        readonly ISpacePartition spacePartition;
        readonly IOctopusRelationalStore store;
        readonly IEventStore eventStore;
        readonly IAttachmentStore attachmentStore;

        public CommunityActionTemplateInstaller(ISpacePartition spacePartition, IOctopusRelationalStore store, IEventStore eventStore, IOctopusPrincipalInternal octopusPrincipalInternal, IAttachmentStore attachmentStore)
        {
            this.spacePartition = spacePartition;
            this.store = store;
            this.eventStore = eventStore;
            this.attachmentStore = attachmentStore;
        }

        /// <summary>
        /// Throws TemplateAlreadyInstalledException when any ActionTemplate already links to this
        /// community template, so repeating an install for the same id fails instead of adding a
        /// second copy. Every throw happens before Commit, so nothing from that call is saved.
        /// </summary>
        public ActionTemplate Install(string id, Func<ActionTemplate, ValidationResult> validateModel)
        {
            using (var spaceQueryExecutor = store.BeginTransaction())
            {
                // The same space id is used for the new template and for its creation event.
                var spaceId = spacePartition.GetSpaceId<ActionTemplate>();

                var communityActionTemplate = spaceQueryExecutor.Load<CommunityActionTemplate>(id);

                if (IsAlreadyInstalled(communityActionTemplate, spaceQueryExecutor))
                {
                    throw new TemplateAlreadyInstalledException(communityActionTemplate.Name);
                }

                // The project feed is looked up before building because ActionTemplateUpdater
                // needs it to fill the template.
                OctopusProjectFeed octopusProjectFeed = GetOctopusProjectFeed(spaceQueryExecutor);

                var actionTemplateToInstall = Install(communityActionTemplate, spaceId, octopusProjectFeed);

                // Validation runs on the fully built template and before the insert, so a template
                // the caller rejects is never written.
                var result = validateModel(actionTemplateToInstall);

                if (!result.IsValid)
                {
                    throw new TemplateValidationException(result);
                }

                spaceQueryExecutor.Insert(actionTemplateToInstall);

                // The event goes through the same transaction as a system runner, so it is
                // committed together with the insert or not at all.
                eventStore.Store(spaceQueryExecutor.AsSystemRunner(),
                    Event.Build(EventCategory.Created, spaceId)
                        .Append(actionTemplateToInstall.GetType().DisplayName()).Append(" ")
                        .AppendReference(actionTemplateToInstall.Name, actionTemplateToInstall.Id).Append(" was created"),
                    actionTemplateToInstall);

                spaceQueryExecutor.Commit();

                return actionTemplateToInstall;
            }
        }

        /// <summary>
        /// Updates the installed copy in place rather than creating a new one, and throws
        /// TemplateNotInstalledException when no installed template links to this community id.
        /// </summary>
        public ActionTemplate Update(string id, Func<ActionTemplate, ValidationResult> validateModel)
        {
            using (var spaceQueryExecutor = store.BeginTransaction())
            {
                var spaceId = spacePartition.GetSpaceId<ActionTemplate>();

                var communityActionTemplate = spaceQueryExecutor.Load<CommunityActionTemplate>(id);

                var installedActionTemplate = GetInstalledActionTemplateFor(communityActionTemplate, spaceQueryExecutor);

                if (installedActionTemplate == null)
                {
                    throw new TemplateNotInstalledException(communityActionTemplate.Name);
                }

                // Runs before ActionTemplateUpdater changes the loaded object, so it is handed the
                // template as it was before this update.
                StoreCurrentActionTemplate.Run(installedActionTemplate, spaceQueryExecutor, attachmentStore);

                OctopusProjectFeed octopusProjectFeed = GetOctopusProjectFeed(spaceQueryExecutor);

                ActionTemplateUpdater.Update(octopusProjectFeed, installedActionTemplate, communityActionTemplate);

                var result = validateModel(installedActionTemplate);

                if (!result.IsValid)
                {
                    throw new TemplateValidationException(result);
                }

                eventStore.Store(spaceQueryExecutor.AsSystemRunner(),
                    Event.Build(EventCategory.Modified, spaceId)
                    .Append(installedActionTemplate.GetType().DisplayName()).Append(" ")
                    .AppendReference(installedActionTemplate.Name, installedActionTemplate.Id).Append(" was modified"),
                    installedActionTemplate);

                // The update and the earlier event share this transaction and are committed
                // together.
                spaceQueryExecutor.Update(installedActionTemplate);
                spaceQueryExecutor.Commit();

                return installedActionTemplate;
            }
        }

        /// <summary>
        /// Queries feeds across the space partition with all permissions, so the caller's own
        /// rights cannot hide the feed. First throws when the space has no feed of the project
        /// type, and the as cast gives null if that feed is not an OctopusProjectFeed.
        /// </summary>
        OctopusProjectFeed GetOctopusProjectFeed(IOctopusRelationalTransaction spaceQueryExecutor)
        {
            return spaceQueryExecutor
                .AsUserWithAllPermissions()
                .ForSpacePartitions(spacePartition)
                .Query<Core.Model.Feed.Feed>()
                .Where(f => f.FeedType == Core.Model.Feed.FeedType.OctopusProject)
                .First() as OctopusProjectFeed;
        }

        static bool IsAlreadyInstalled(CommunityActionTemplate communityActionTemplate, Nevermore.IQueryExecutor spaceQueryExecutor)
        {
            return TemplatesMatchingId(communityActionTemplate, spaceQueryExecutor).Any();
        }

        static ActionTemplate GetInstalledActionTemplateFor(CommunityActionTemplate communityActionTemplate, Nevermore.IQueryExecutor spaceQueryExecutor)
        {
            // SingleOrDefault gives null when nothing links to the community template and throws
            // when more than one installed template does.
            return TemplatesMatchingId(communityActionTemplate, spaceQueryExecutor).Stream().SingleOrDefault();
        }

        /// <summary>
        /// LinkTo ties the new template to its community source before the updater copies content
        /// across.
        /// </summary>
        static ActionTemplate Install(CommunityActionTemplate communityActionTemplate, string spaceId, OctopusProjectFeed octopusProjectFeed)
        {
            var actionTemplateToInstall = new ActionTemplate(spaceId);
            actionTemplateToInstall.LinkTo(communityActionTemplate);
            ActionTemplateUpdater.Update(octopusProjectFeed, actionTemplateToInstall, communityActionTemplate);

            return actionTemplateToInstall;
        }

        /// <summary>
        /// Parameterised filter on the CommunityActionTemplateId column. The query is only built
        /// here; the callers decide whether to test for existence or stream the rows.
        /// </summary>
        static Nevermore.IQueryBuilder<ActionTemplate> TemplatesMatchingId(CommunityActionTemplate communityActionTemplate, Nevermore.IQueryExecutor spaceQueryExecutor)
        {
            return spaceQueryExecutor
                .Query<ActionTemplate>()
                .Where("CommunityActionTemplateId = @communityActionTemplateId")
                .Parameter("communityActionTemplateId", communityActionTemplate.Id);
        }
    }

    /// <summary>
    /// Thrown by Update when no installed template links to the requested community template.
    /// </summary>
    public class TemplateNotInstalledException : Exception
    {
        public string TemplateName { get; }

        public TemplateNotInstalledException(string templateName)
        {
            TemplateName = templateName;
        }
    }

    public class TemplateAlreadyInstalledException : Exception
    {
        public string TemplateName { get; }

        public TemplateAlreadyInstalledException(string templateName)
        {
            TemplateName = templateName;
        }
    }

    /// <summary>
    /// Carries the failed FluentValidation result from the caller's validator, so the caller can
    /// report each error.
    /// </summary>
    public class TemplateValidationException : Exception
    {
        public ValidationResult ValidationResult { get; }

        public TemplateValidationException(ValidationResult validationResult)
        {
            ValidationResult = validationResult;
        }
    }
}
