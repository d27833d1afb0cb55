using Octopus.TinyTypes;

namespace Octopus.Core.Model.Orca;

/// <summary>
/// The id of a stored connection agent registration.
/// </summary>
public class ConnectionAgentRegistrationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ConnectionAgentRegistrationId(string value) : base(value)
    {
    }
}
