/*
 * The three states a stream connection can be in: initialized, active or disposed.
 */
namespace Octopus.Core.Grpc.Stream;

public enum ConnectionStatus
{
    Initialized,
    Active,
    Disposed,
}
