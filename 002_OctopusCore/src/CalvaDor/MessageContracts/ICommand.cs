namespace CalvaDor.MessageContracts;

/// <summary>
/// Marks a command message contract, one that changes state. Commands carry it beside
/// ICommand&lt;TCommand, TResponse&gt;: the generic form finds the handler, this one lets the inner server
/// and the BFF scheme service take any command. Some files name it ICommandMessageContract (a global
/// alias in the project file), which keeps it apart from NServiceBus.ICommand where both are imported.
/// </summary>
public interface ICommand
{
}
