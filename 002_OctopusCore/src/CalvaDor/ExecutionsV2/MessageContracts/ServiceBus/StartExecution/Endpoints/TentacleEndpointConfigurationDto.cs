namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// How to reach a Tentacle: its address, its certificate's thumbprint and whether it listens or
/// polls.
/// </summary>
public record TentacleEndpointConfigurationDto(Uri Uri, string Thumbprint, ExecutionsTentacleCommunicationMode TentacleCommunicationMode);
