/*
 * A worker subtype that adds no members. Its constructor forwards everything to Worker but offers
 * no skipInitialHealthCheck argument, so the base default applies.
 */
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Workers
{
    public class DynamicWorker : Worker
    {
        public DynamicWorker(SpaceId spaceId, WorkerId id, string name, string slug, Endpoint endpoint, bool isDisabled = false) : base(spaceId, id, name, slug, endpoint, isDisabled) { }
    }
}
