/*
 * Creates a tag set. The extended tag sets toggle decides whether the command's type and scopes
 * are used, or whether every new set is forced to MultiSelect with only the Tenant scope. After
 * that resolution the handler allocates an id and builds the model. It then validates the tags
 * against the resolved scopes, applies the tags and fills in a sort order when none was given.
 * Only then is the model added to the store and returned as a resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Features.TagSets.Mapping;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.TagSets;
using Serilog;

namespace Octopus.Core.Features.TagSets
{
    public class CreateTagSetCommandHandler : IHandleCommand<CreateTagSetCommand, CreateTagSetResponse>
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IDocumentStore<TagSet, string> tagSetStore;
        private readonly ILogger logger;
        private readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        private readonly ITargetTagSetValidator targetTagSetValidator;

        public CreateTagSetCommandHandler(
            IOctopusQueryExecutor queryExecutor,
            IDocumentStore<TagSet, string> tagSetStore,
            ILogger logger,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            ITargetTagSetValidator targetTagSetValidator)
        {
            this.queryExecutor = queryExecutor;
            this.tagSetStore = tagSetStore;
            this.logger = logger;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.targetTagSetValidator = targetTagSetValidator;
        }

        public async Task<CreateTagSetResponse> Handle(CreateTagSetCommand command, CancellationToken cancellationToken)
        {
            var extendedTagSets = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);
            // With the toggle off, the command's Type is ignored and MultiSelect is always used.
            var type = extendedTagSets ? command.Type : TagSetTypes.MultiSelect;
            // With the toggle off, the command's scopes are replaced by a one-element collection
            // holding only Tenant.
            var scopes = extendedTagSets ? command.Scopes : [TagSetScopes.Tenant];

            // The id has to be allocated before the model is built, because the TagSet constructor
            // takes the converted tag set id.
            var id = await tagSetStore.AllocateId(cancellationToken);
            var model = new TagSet(command.SpaceId, id.ToTagSetId(), command.Name, type, scopes, command.SortOrder);
            model.ChangeDescription(command.Description);

            // The resolved scopes are validated here, not command.Scopes, so with the toggle off
            // the tags are checked against Tenant alone.
            await targetTagSetValidator.ValidateForCreate(command.SpaceId, scopes, command.Tags, cancellationToken);

            TagSetHelper.ApplyTagsToModel(queryExecutor, logger, model, command.Tags);

            // The sort order must be filled in before Add so that the stored document already
            // carries it.
            EnsureSortOrderIsAssigned(queryExecutor, model);

            await tagSetStore.Add(model, cancellationToken);

            return new CreateTagSetResponse(model.ToTagSetResource());
        }

        // We need SortOrder to be respected when querying TagSets.
        // If SortOrder is not set, go forward and assign it for the next Get.
        public static void EnsureSortOrderIsAssigned(IOctopusQueryExecutor queryExecutor, TagSet tagSet)
        {
            // A zero or negative value counts as unset. The new value is the count of every TagSet
            // the query executor returns, with no space filter applied here. For example, a set
            // with SortOrder 0 created while 7 tag sets exist gets SortOrder 7.
            if (tagSet.SortOrder <= 0)
            {
                var totalTags = queryExecutor.Query<TagSet>().Count();
                tagSet.ChangeSortOrder(totalTags);
            }
        }
    }
}
