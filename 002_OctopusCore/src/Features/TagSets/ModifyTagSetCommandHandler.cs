/*
 * Applies an edit to an existing tag set. It loads the set, then checks that removed tags are
 * unused and strips them from dashboard configurations. It then rejects tag options on a FreeText
 * type and applies the name, description and sort order. When extended tag sets are on, it also
 * applies type and scope changes, refusing any that would break tag usages. The target tag set
 * validator runs next, then the tags are applied. The set is saved last and returned as a
 * resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Data.Model;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Features.TagSets.Mapping;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.TagSets;
using Serilog;

namespace Octopus.Core.Features.TagSets
{
    public class ModifyTagSetCommandHandler : IHandleCommand<ModifyTagSetCommand, ModifyTagSetResponse>
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IDocumentStore<TagSet, string> tagSetStore;
        readonly ILogger logger;
        readonly ITagUsageService tagUsageService;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        readonly ITargetTagSetValidator targetTagSetValidator;

        public ModifyTagSetCommandHandler(IOctopusQueryExecutor queryExecutor,
            IDocumentStore<TagSet, string> tagSetStore, ILogger logger, ITagUsageService tagUsageService,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            ITargetTagSetValidator targetTagSetValidator)
        {
            this.queryExecutor = queryExecutor;
            this.tagSetStore = tagSetStore;
            this.logger = logger;
            this.tagUsageService = tagUsageService;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.targetTagSetValidator = targetTagSetValidator;
        }

        public async Task<ModifyTagSetResponse> Handle(ModifyTagSetCommand command, CancellationToken cancellationToken)
        {
            var model = await tagSetStore.GetAsync(command.Id.Value, cancellationToken);

            // This runs before any other check. Dashboard configurations may therefore already be
            // updated through queryExecutor when a later step throws.
            await EnsureTagsInUseCannotBeDeletedAndCleanupUnusedTags(model, command.Tags, cancellationToken);

            // The check uses the command's type, not the stored one. It applies even when extended
            // tag sets are off.
            if (command.Tags.Count > 0 && command.Type == TagSetTypes.FreeText)
            {
                throw new DomainException("FreeText tags cannot have tag options.");
            }

            model.ChangeName(command.Name);
            model.ChangeDescription(command.Description);
            model.ChangeSortOrder(command.SortOrder);

            // The scopes are copied before ChangeScope at 248. The validator at 251 then compares
            // the old scopes with the new.
            var originalScopes = model.Scopes.ToArray();

            var extendedTagSetsEnabled = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);

            // With the toggle off, the command's Type and Scopes are not applied to the model.
            // command.Scopes still reaches the validator at 251.
            if (extendedTagSetsEnabled)
            {
                if (command.Type != model.Type)
                {
                    var usages = await this.tagUsageService.FindUsagesForTags(model, cancellationToken);

                    if (!TypeChangeIsAllowed(command, model, usages))
                    {
                        var failures = new List<ValidationFailure>
                        {
                            new ValidationFailure("Type", $"Cannot change the type of a '{model.Type}' tag set that is in use.")
                        };

                        throw new DomainValidationException(new ValidationResult(failures));
                    }

                    model.ChangeType(command.Type);
                }
                
                // Example: the model has [Tenant, Target] and the command has [Tenant], so Target
                // is removed. The change fails only if the set is in use for Target.
                var removedScopes = model.Scopes.Except(command.Scopes).ToArray();
                if (removedScopes.Length > 0)
                {
                    var usages = await this.tagUsageService.FindUsagesForTags(model, cancellationToken);

                    var isInUse = TagUsageValidator.IsInUseForScope(usages, removedScopes);

                    if (isInUse)
                    {
                        var failures = new List<ValidationFailure>();
                        // The message reads "scope" for one removed scope and "scopes" for
                        // several, listed with commas.
                        failures.Add(new ValidationFailure("Scopes", $"Cannot remove the {String.Join(", ", removedScopes.Select(s => s.Value))} scope{(removedScopes.Length == 1 ? "" : "s")} from this tag set as it is in use."));
                        throw new DomainValidationException(new ValidationResult(failures));
                    }
                }
                
                model.ChangeScope(command.Scopes);
            }

            await targetTagSetValidator.ValidateForModify(model, originalScopes, command.Scopes, command.Tags, cancellationToken);
            TagSetHelper.ApplyTagsToModel(this.queryExecutor, logger, model, command.Tags);

            await tagSetStore.Update(model, cancellationToken);
            
            return new ModifyTagSetResponse(model.ToTagSetResource());
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a SingleSelect to MultiSelect change is always
        /// allowed. Any other type change is allowed only when none of the set's tags are in use.
        /// </summary>
        private static bool TypeChangeIsAllowed(ModifyTagSetCommand command, TagSet model, TagUsages usages)
            => command.Type == TagSetTypes.MultiSelect && model.Type == TagSetTypes.SingleSelect
               || !TagUsageValidator.IsInUse(usages);

        /// <summary>
        /// An empty tag list removes every existing tag. Otherwise, tags whose ids are missing from
        /// the incoming list are removed. Incoming tags with a null Id are new and are skipped.
        /// Example: existing A, B, C and incoming [A, new] remove B and C. The usage assertion
        /// throws before anything is removed.
        /// </summary>
        public async Task EnsureTagsInUseCannotBeDeletedAndCleanupUnusedTags(TagSet model,
            IReadOnlyList<TagResource> tags, CancellationToken cancellationToken)
        {
            IEnumerable<string> removedTags;
            if (tags.Count == 0)
            {
                removedTags = model.Tags.Select(t => t.Id).ToList();
            }
            else
            {
                var tagsNewIdentities = tags
                    .Select(t => t.Id).WhereNotNull().ToList();

                removedTags = model.Tags.Select(t => t.Id).Except(tagsNewIdentities).ToList();
            }

            var tagUsages = await this.tagUsageService.FindUsagesForTags(removedTags, cancellationToken);
            TagUsageValidator.AssertTagsAreNotInUse(tagUsages);

            foreach (var tag in removedTags.ToList())
            {
                RemoveTag(tag, queryExecutor);
            }
        }

        /// <summary>
        /// Only DashboardConfiguration.IncludedTenantTags is searched. Each configuration that
        /// lists the tag is loaded and updated.
        /// </summary>
        static void RemoveTag(string tagId, IOctopusQueryExecutor queryExecutor)
        {
            RemoveTagFromDocument(
                queryExecutor.Query<Model.Dashboards.DashboardConfiguration>().Where(c => c.IncludedTenantTags.Contains(tagId))
                    .ToList(), config => config.IncludedTenantTags, tagId, queryExecutor);
        }

        /// <summary>
        /// tagLocation picks the reference collection to edit. Each document is saved by its own
        /// Update call after the id is removed.
        /// </summary>
        static void RemoveTagFromDocument<TDocument>(IEnumerable<TDocument> documents,
            Func<TDocument, ReferenceCollection> tagLocation, string tagId, IOctopusQueryExecutor queryExecutor)
            where TDocument : class, IDocument
        {
            foreach (var dashboardConfiguration in documents)
            {
                tagLocation(dashboardConfiguration).Remove(tagId);
                queryExecutor.Update(dashboardConfiguration);
            }
        }
    }
}
