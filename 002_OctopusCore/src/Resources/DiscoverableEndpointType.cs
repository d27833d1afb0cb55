namespace Octopus.Core.Resources
{
    /// <summary>
    /// TentaclePassive is the zero value, so it is the default.
    /// </summary>
    public enum DiscoverableEndpointType
    {
        TentaclePassive,
        TentacleActive,
        Ssh
    }
}
