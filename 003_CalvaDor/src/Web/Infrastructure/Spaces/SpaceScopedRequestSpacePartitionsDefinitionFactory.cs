/*
 * Decides which single space a space-scoped request works in. It tries the spaceId route value,
 * then the spaceIdentifier route value looked up in the spaces cache, then a SpaceId property on
 * the bound model, and failing all of these uses the cache's default space. Unlike the mixed-scope
 * factory, it never reads the query string or the request method.
 */
#nullable enable
using Octopus.Core.Infrastructure.Spaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpaceScopedRequestSpacePartitionsDefinitionFactory : ISpacePartitionsDefinitionFactory
    {
        private readonly RequestParametersProvider requestParametersProvider;
        private readonly ISpacesCache spacesCache;
        private readonly IModelAccessor modelAccessor;

        public SpaceScopedRequestSpacePartitionsDefinitionFactory(RequestParametersProvider requestParametersProvider,
            ISpacesCache spacesCache,
            IModelAccessor modelAccessor)
        {
            this.requestParametersProvider = requestParametersProvider;
            this.spacesCache = spacesCache;
            this.modelAccessor = modelAccessor;
        }

        public SpacePartitionsDefinition CreateDefinition()
        {
            return TryGetFromSpaceIdInRoute()
                   ?? TryGetFromSpaceIdentifierInRoute()
                   ?? TryGetFromPayload()
                   ?? SpacePartitionsDefinition.DefaultSpace(spacesCache.DefaultSpace());
        }

        SpacePartitionsDefinition? TryGetFromPayload()
        {
            var model = modelAccessor.Model;
            if (model is null)
                return null;

            var property = model.GetType().GetProperty("SpaceId"); // eg. Feed
            if (property is null)
                return null;

            // Only a MessageContracts SpaceId value counts; a value of another type, or null,
            // makes this source pass.
            var spaceId = property.GetValue(model) as CalvaDor.MessageContracts.Features.Spaces.SpaceId;

            if (spaceId is null)
                return null;

            var partion = SpacePartitionsDefinition.SpecificSpace(spaceId);

            return partion;
        }

        SpacePartitionsDefinition? TryGetFromSpaceIdInRoute()
        {
            var spaceId = requestParametersProvider.GetParameterValue<CalvaDor.MessageContracts.Features.Spaces.SpaceId>("spaceId");
            if (spaceId is not null)
                return SpacePartitionsDefinition.SpecificSpace(spaceId);

            return null;
        }

        SpacePartitionsDefinition? TryGetFromSpaceIdentifierInRoute()
        {
            var spaceIdentifier = requestParametersProvider.GetParameterValue<CalvaDor.MessageContracts.Features.Spaces.SpaceIdOrSlug>("spaceIdentifier");
            if (spaceIdentifier is null)
                return null;

            // Slug lookup comes first, then id; an identifier that matches neither falls through
            // to the payload and then to the default space.
            var tenant = spacesCache.GetSpace(spaceIdentifier.Value.ToSpaceSlug()) ?? spacesCache.GetSpace(spaceIdentifier.Value.ToSpaceId());

            if (tenant is not null)
                return SpacePartitionsDefinition.SpecificSpace(tenant);

            return null;
        }
    }
}
