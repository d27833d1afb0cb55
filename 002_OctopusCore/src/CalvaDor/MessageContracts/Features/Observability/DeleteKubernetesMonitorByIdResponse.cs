namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Empty: the monitor was deleted.
/// </summary>
[MessageContract]
public class DeleteKubernetesMonitorByIdResponse
{
}
