using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.ExecutionsV2;

/// <summary>
/// Holds the id of a script output filter state as a string, compared without regard to case.
/// </summary>
public class ScriptOutputFilterStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ScriptOutputFilterStateId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new state gets a fresh id of its own.
    /// </summary>
    public ScriptOutputFilterStateId() : this(Guid.NewGuid().ToString())
    {
    }
}
