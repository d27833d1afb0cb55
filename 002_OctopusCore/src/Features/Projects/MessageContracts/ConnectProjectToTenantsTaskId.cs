/*
 * String-wrapping identifier for connect-project-to-tenants tasks; its constructor just forwards
 * the value to the base type.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Projects.MessageContracts;

public class ConnectProjectToTenantsTaskId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ConnectProjectToTenantsTaskId(string value) : base(value)
    {
    }
}
