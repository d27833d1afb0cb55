/*
 * Permission to edit machines. It has no project or environment scope and overrides nothing, so
 * the base Permission behaviour applies.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Machines - Edit",
        Verb = "Edit machines",
        Description = "Users can edit machines, including registering or deleting machines or changing endpoint information.",
        UseWhen = "You want to prevent a group from changing machine settings."
    )]
    public class MachinesEditPermission : Permission
    {
    }
}
