using Octopus.TinyTypes;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Identifies one set of script output actions sent for processing, so that the execution that
/// sent it can tell its own reply from the replies meant for others.
/// </summary>
public class ScriptOutputActionSetId : GuidTinyType
{
    public ScriptOutputActionSetId(Guid value) : base(value)
    {
    }
}
