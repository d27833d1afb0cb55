namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;

/// <summary>
/// Data an action type loads on the server before the execution starts, beyond the action's own
/// properties. Each action type that loads some has its own record deriving from this one.
/// </summary>
public abstract record ExecutionActionCustomPropertiesDto;
