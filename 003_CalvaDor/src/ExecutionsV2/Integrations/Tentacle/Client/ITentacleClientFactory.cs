using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Tentacle.Client;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;

/// <summary>
/// This class really should just be a decorator around the <see cref="IExecutionStartCommandMarshaller.TentacleClientFactory"/>
/// instances, but the legacy tentacle code makes that hard.
/// </summary>
public interface ITentacleClientFactory
{
	/// <summary>
	/// Returns the client together with a proxy diagnostics string for logs.
	/// </summary>
	Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateTentacleClient(
		MachineId machineId,
		WorkerDto possibleWorker,
		CancellationToken cancellationToken);

	/// <summary>
	/// Builds a client for a worker that is already known, with no machine id lookup.
	/// </summary>
	Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateClientForWorker(ExecutionsWorker worker,
		CancellationToken cancellationToken);
}
