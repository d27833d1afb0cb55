/*
 * Chooses when Calamari is updated: on deployment, on a new machine, or always.
 */
namespace Octopus.Core.Resources
{
    public enum CalamariUpdateBehavior
    {
        UpdateOnDeployment,
        UpdateOnNewMachine,
        UpdateAlways
    }
}
