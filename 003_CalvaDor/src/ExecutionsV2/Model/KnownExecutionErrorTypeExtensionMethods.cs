using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model;

public static class KnownExecutionErrorTypeExtensionMethods
{
    /// <summary>
    /// True for the kinds an OperationCanceledException gives, a TaskCanceledException included
    /// (it derives from it).
    /// </summary>
    public static bool IsOperationCanceledException(this KnownExecutionErrorType errorType)
        => errorType is KnownExecutionErrorType.OperationCanceledException or KnownExecutionErrorType.TaskCanceledException;
}
