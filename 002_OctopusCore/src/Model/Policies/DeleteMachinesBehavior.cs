/*
 * Whether unavailable machines are deleted; the zero value, DoNotDelete, keeps them.
 */
namespace Octopus.Core.Model.Policies
{
    public enum DeleteMachinesBehavior
    {
        DoNotDelete,
        DeleteUnavailableMachines
    }
}
