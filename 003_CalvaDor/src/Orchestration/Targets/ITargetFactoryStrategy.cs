/*
 * One endpoint-specific way to build a target. Supports says whether it handles an endpoint, and
 * CreateTarget builds the target for that endpoint and machine.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.Orchestration.Targets
{
    public interface ITargetFactoryStrategy
    {
        ITarget CreateTarget(Endpoint endpoint, Machine machine);
        bool Supports(Endpoint endpoint);
    }
}
