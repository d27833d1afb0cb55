/*
 * A listening endpoint adds a read-only host and an optional proxy id that callers can set.
 */
namespace Octopus.Core.Model.Machines.Endpoints;

public interface IListeningTentacleEndpoint : ITentacleEndpoint
{
    string Host { get; }
    string? ProxyId { get; set; }
}
