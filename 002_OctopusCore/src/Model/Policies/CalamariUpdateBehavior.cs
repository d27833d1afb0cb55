/*
 * Chooses when Calamari is updated: on deployment, on new machines, or always.
 */
namespace Octopus.Core.Model.Policies
{
    public enum CalamariUpdateBehavior
    {
        UpdateOnDeployment,
        UpdateOnNewMachine,
        UpdateAlways
    }
}
