/*
 * Resolves the space partitions for a mixed-scope request by trying sources in order and taking
 * the first non-null one: the spaceId route value, the spaceIdentifier route value looked up in
 * the spaces cache, the spaces and includeSystem query parameters, a SpaceId property on the bound
 * model, then write-only checks on the body and a /tasks URL. Each TryGet method returns null to
 * hand over to the next, and SystemOnly is the last resort.
 */
#nullable enable
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Octopus.Core.Infrastructure.Spaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    /// This factory is used for routes that have specific space IDs, and therefore should always be used for specific
    /// spaces, but may occasionally be considered as responses that include system data. As such, this should only be
    /// used for GET requests where the route specifies an explicit space ID to operate on.
    public class MixedScopedRequestSpacePartitionsDefinitionFactory : ISpacePartitionsDefinitionFactory
    {
        private readonly RequestParametersProvider requestParametersProvider;
        private readonly RequestQueryStringDataProvider queryStringDataProvider;
        private readonly RequestMethod requestMethod;
        private readonly IRequestUrlProvider requestUrlProvider;
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly ITaskRouteSpacePartitionsDefinitionFactory taskRouteSpacePartitionsDefinitionFactory;
        private readonly ISpacesCache spacesCache;
        private readonly IModelAccessor modelAccessor;
        
        public MixedScopedRequestSpacePartitionsDefinitionFactory(RequestParametersProvider requestParametersProvider,
            RequestQueryStringDataProvider queryStringDataProvider,
            RequestMethod requestMethod,
            ISpacesCache spacesCache,
            IModelAccessor modelAccessor,
            IRequestUrlProvider requestUrlProvider,
            IHttpContextAccessor httpContextAccessor,
            ITaskRouteSpacePartitionsDefinitionFactory taskRouteSpacePartitionsDefinitionFactory)
        {
            this.requestParametersProvider = requestParametersProvider;
            this.queryStringDataProvider = queryStringDataProvider;
            this.requestMethod = requestMethod;
            this.spacesCache = spacesCache;
            this.modelAccessor = modelAccessor;
            this.requestUrlProvider = requestUrlProvider;
            this.httpContextAccessor = httpContextAccessor;
            this.taskRouteSpacePartitionsDefinitionFactory = taskRouteSpacePartitionsDefinitionFactory;
        }

        public SpacePartitionsDefinition CreateDefinition()
        {
            // For a read, TryGetFromQueryString always returns a definition, so reads never reach
            // the payload check or SystemOnly; writes skip the query string. A route spaceId beats
            // everything, so ?spaces=all on a route with a spaceId still gives that one space.
            return TryGetFromSpaceIdInRoute()
                   ?? TryGetFromSpaceIdentifierInRoute()
                   ?? TryGetFromQueryString()
                   ?? TryGetFromPayload()
                   ?? TryGetFromTaskResourcePayload()
                   ?? SpacePartitionsDefinition.SystemOnly();
        }

        SpacePartitionsDefinition? TryGetFromPayload()
        {
            var model = modelAccessor.Model;
            if (model is null)
                return null;

            // Reflection looks for a public property named exactly SpaceId; a model without one,
            // or whose value is null or not a SpaceId, passes to the next source.
            var property = model.GetType().GetProperty("SpaceId"); // eg. Feed
            if (property is null)
                return null;

            var spaceId = property.GetValue(model) as SpaceId;

            if (spaceId is null)
                return null;

            var partion = SpacePartitionsDefinition.SpecificSpace(spaceId);

            return partion;
        }

        SpacePartitionsDefinition? TryGetFromSpaceIdInRoute()
        {
            var spaceId = requestParametersProvider.GetParameterValue<SpaceId>("spaceId");
            if (spaceId is not null)
                return SpacePartitionsDefinition.SpecificSpace(spaceId);

            return null;
        }

        SpacePartitionsDefinition? TryGetFromSpaceIdentifierInRoute()
        {
            var spaceIdentifier = requestParametersProvider.GetParameterValue<SpaceIdOrSlug>("spaceIdentifier");
            if (spaceIdentifier is null)
                return null;

            // The identifier may be a slug or an id, so it is looked up as a slug first and then
            // as an id; one that matches no cached space returns null and lets later sources
            // decide.
            var tenant = spacesCache.GetSpace(spaceIdentifier.Value.ToSpaceSlug()) ?? spacesCache.GetSpace(spaceIdentifier.Value.ToSpaceId());

            if (tenant is not null)
                return SpacePartitionsDefinition.SpecificSpace(tenant);

            return null;
        }

        SpacePartitionsDefinition? TryGetFromQueryString()
        {
            // Write requests never take their scope from the query string.
            if (requestMethod.IsWriteRequest)
                return null;

            var spaceIdsStrings = queryStringDataProvider.GetCommaSeparatedValues<string>("spaces");
            var spaceIds = spaceIdsStrings?.Select(id => id.ToSpaceId()).ToArray();
            var includeSystem = queryStringDataProvider.GetParameterValue<bool?>("includeSystem");

            // spaces=Spaces-1,Spaces-2 gives those two spaces, and a list containing all gives
            // every space; with no spaces but includeSystem given, the start is system-only; with
            // neither, it is all partitions.
            var partitions = (spaceIds.IsNullOrEmpty(), includeSystem) switch
            {
                (false, _) => spaceIds!.Contains("all".ToSpaceId()) ? SpacePartitionsDefinition.AllSpaces() : SpacePartitionsDefinition.SpecificSpaces(spaceIds!),
                (true, not null) => SpacePartitionsDefinition.SystemOnly(),
                _ => SpacePartitionsDefinition.AllPartitions()
            };

            // includeSystem=true adds the system partition and false removes it; for example,
            // spaces=Spaces-1&includeSystem=true yields Spaces-1 plus system.
            return includeSystem switch
            {
                true => partitions.AddSystem(),
                false => partitions.RemoveSystem(),
                _ => partitions
            };
        }

        SpacePartitionsDefinition? TryGetFromTaskResourcePayload()
        {
            if (!requestMethod.IsWriteRequest)
                return null;

            var detectionFeature = httpContextAccessor.HttpContext!.Features.Get<IHttpRequestBodyDetectionFeature>()!;

            // A write that cannot carry a body has no payload to scope by, so it gets all
            // partitions.
            if (!detectionFeature.CanHaveBody)
                return SpacePartitionsDefinition.AllPartitions();

            // This is a case-insensitive substring test on the whole URL, so any URL containing
            // /tasks is handed to the task-route factory.
            if (requestUrlProvider.Url.ToString().ToLower().Contains("/tasks"))
                return taskRouteSpacePartitionsDefinitionFactory.CreateDefinition();

            // Any other write with a body falls through to the SystemOnly default.
            return null;
        }
    }
}
