namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A command sent to arrive later and check that a long-running operation is still making
/// progress: it carries how many progress updates had arrived when it was sent.
/// </summary>
public interface IVerifyLongRunningOperationCommand : NServiceBus.ICommand
{
    int UpdatesReceivedCountSnapshot { get; }
}
