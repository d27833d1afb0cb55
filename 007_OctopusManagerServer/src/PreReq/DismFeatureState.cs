/*
 * Two states a feature can report: enabled or disabled.
 */
namespace Octopus.Manager.Server.PreReq
{
    public enum DismFeatureState
    {
        Enabled,
        Disabled
    }
}
