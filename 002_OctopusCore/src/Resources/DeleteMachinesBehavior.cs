/*
 * Chooses between keeping machines and deleting the unavailable ones.
 */
namespace Octopus.Core.Resources
{
    public enum DeleteMachinesBehavior
    {
        DoNotDelete,
        DeleteUnavailableMachines
    }
}
