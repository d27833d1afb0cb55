namespace Octopus.Core.Model.Machines.Endpoints;

/// <summary>
/// A tentacle endpoint that polls the server; its Uri is the "poll://" subscription address.
/// </summary>
public interface IPollingTentacleEndpoint : ITentacleEndpoint
{
}
