namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How the server and a Tentacle reach each other.
/// </summary>
public enum ExecutionsTentacleCommunicationMode
{
    Listening,
    Polling,
    TentaclePassive
}
