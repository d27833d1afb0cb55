/*
 * Builds the link collection shared by both worker pool resource mappings.
 */
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerPools.Mapping
{
    static class WorkerPoolResourceLinksGenerator
    {
        public static LinkCollection GenerateWorkerPoolResourceLinkCollection(WorkerPool source)
        {
            var workerPoolRoutes = Route.Api.ForSpace(source.SpaceId).WorkerPools;

            // Self resolves the pool's Get route and Workers resolves GetMachines with
            // ResolvePartial, both filled with the pool id under the space's routes.
            return LinkCollection.Self(UrlTemplate.Resolve(workerPoolRoutes.Get, new { id = source.Id }))
                .Add("Workers", UrlTemplate.ResolvePartial(workerPoolRoutes.GetMachines, new { id = source.Id }));
        }
    }
}
