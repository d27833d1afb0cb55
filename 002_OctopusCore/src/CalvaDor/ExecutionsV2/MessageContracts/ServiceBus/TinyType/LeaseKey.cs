using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// What a package worker lease is shared by: built from the worker pool id and the packages (or
/// workers) it is for, so requests with the same key can use one leased worker.
/// </summary>
public class LeaseKey : CaseSensitiveStringTinyType
{
    public LeaseKey(string value) : base(value)
    {
    }
}
