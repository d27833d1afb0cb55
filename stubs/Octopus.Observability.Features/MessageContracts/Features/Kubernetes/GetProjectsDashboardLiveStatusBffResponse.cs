// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// Answers the projects dashboard's live status request; filled by the library's handler (not rebuilt).
/// </summary>
public class GetProjectsDashboardLiveStatusBffResponse
{
}
