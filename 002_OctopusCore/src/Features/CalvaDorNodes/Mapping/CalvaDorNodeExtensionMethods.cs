/*
 * Maps a CalvaDorNode model to the CalvaDorNodeResource returned by the API. It copies the id,
 * name, maintenance flag and task limit, and takes the last-modified user and time from the node's
 * metadata. It then adds a Self link and a Details link, both resolved from the system-level node
 * routes with the node's id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.Mapping;

static class CalvaDorNodeExtensionMethods
{
    public static CalvaDorNodeResource ToCalvaDorNodeResource(this CalvaDorNode source)
    {
        var metadata = source.GetMetadata();
        var routes = Route.Api.ForSystem().CalvaDorNodes;

        return new CalvaDorNodeResource
        {
            Id = source.Id,
            IsInMaintenanceMode = source.IsInMaintenanceMode,
            MaxConcurrentTasks = source.MaxConcurrentTasks,
            Name = source.Name,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            Links = LinkCollection.Self((Href)UrlTemplate.Resolve(routes.Get, new { id = source.Id }, false))
                                  .Add("Details", (Href)UrlTemplate.Resolve(routes.Details, new { id = source.Id }, false))
        };
    }
}
