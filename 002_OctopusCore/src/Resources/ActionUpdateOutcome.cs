/*
 * Lists the possible outcomes of updating an action.
 */
namespace Octopus.Core.Resources
{
    public enum ActionUpdateOutcome
    {
        Success,
        ManualMergeRequired,
        DefaultParamterValueMissing,
        RemovedPackageInUse
    }
}
