/*
 * Creates an IRemoteEndpointFacade for one Tentacle endpoint from its machine policy, an optional
 * proxy and the machine, with a Serilog logger for that machine.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using CalvaDor.Orchestration.Targets.Common;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public interface ITentacleRemoteEndpointFacadeFactory
{
    IRemoteEndpointFacade Create(
        IExecutionsTentacleEndpoint tentacleEndpoint,
        MachinePolicy machinePolicy,
        Proxy? proxy,
        ExecutionsMachine machineId,
        ILogger loggerForMachine);
}
