using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the machine policy that applies to a machine of an execution, compared without regard
/// to case.
/// </summary>
public class ExecutionsMachinePolicyId : CaseInsensitiveStringTinyType
{
    public ExecutionsMachinePolicyId(string value) : base(value)
    {
    }
}

public static class ExecutionsMachinePolicyIdExtensionMethods
{
    public static ExecutionsMachinePolicyId ToExecutionsMachinePolicyId(this string value) => new(value);
}
