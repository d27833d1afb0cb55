/*
 * Turns a stored Artifact into the ArtifactResource that the API returns. It copies the identity,
 * file and task fields, takes the last-modified user and time from the artifact's metadata rather
 * than from the artifact itself, and attaches Self and Content links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Core.Routes.Api;
using Octopus.Core.Resources;
namespace Octopus.Core.Features.Artifacts.Mapping
{
    public static class ArtifactExtensionMethods
    {
        public static ArtifactResource ToArtifactResource(this Artifact source)
        {
            var metadata = source.GetMetadata();
            // Routes are taken for the artifact's own space, so both links resolve its Id under
            // that SpaceId.
            var routes = Route.Api.ForSpace(source.SpaceId).Artifacts;
            var resource = new ArtifactResource
            {
                Id = source.Id,
                Created = source.Created,
                Filename = source.Filename,
                LogCorrelationId = source.LogCorrelationId.ToCorrelationId(),
                ServerTaskId = source.ServerTaskId,
                Source = source.Source,
                SpaceId = source.SpaceId,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Get, new {source.Id}))
                    .Add("Content", UrlTemplate.Resolve(routes.GetContent, new {source.Id}))
            };
            return resource;
        }
    }
}
