namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// Marks an endpoint whose target acquires the container images that its steps need.
/// </summary>
public interface IEndpointAcquiresContainerDependencies
{
}
