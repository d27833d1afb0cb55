namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// Marks an endpoint whose target keeps no deployment journal.
/// </summary>
public interface IEndpointDoesNotHaveADeploymentJournal
{
}
