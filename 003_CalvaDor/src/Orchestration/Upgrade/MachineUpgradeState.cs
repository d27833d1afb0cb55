/*
 * Three states of a machine upgrade; InProgress is the default value.
 */
namespace CalvaDor.Orchestration.Upgrade
{
    public enum MachineUpgradeState
    {
        InProgress,
        Completed,
        Failed
    }
}
