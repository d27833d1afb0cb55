/*
 * Requires implementers to expose one read-only Permission as their required system permission.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Configuration
{
    public interface IRequiresPermission
    {
        Permission RequiredSystemPermission { get; }
    }
}
