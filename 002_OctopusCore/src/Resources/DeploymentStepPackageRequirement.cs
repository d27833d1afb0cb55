/*
 * Places a step before or after package acquisition, or leaves the choice open.
 */
namespace Octopus.Core.Resources
{
    public enum DeploymentStepPackageRequirement
    {
        LetOctopusDecide,
        BeforePackageAcquisition,
        AfterPackageAcquisition
    }
}
