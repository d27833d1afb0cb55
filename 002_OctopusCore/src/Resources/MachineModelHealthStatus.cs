/*
 * Lists six machine health states, including Unknown and HasNotBeenAssessed.
 */
namespace Octopus.Core.Resources
{
    public enum MachineModelHealthStatus
    {
        Healthy,
        Unavailable,
        Unknown,
        HasWarnings,
        Unhealthy,
        HasNotBeenAssessed
    }
}
