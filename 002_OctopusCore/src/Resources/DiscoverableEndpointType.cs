namespace Octopus.Core.Resources
{
    /// <summary>
    /// TentaclePassive is the zero value, so it is the default.
    /// </summary>
    public enum DiscoverableEndpointType
    {
        TentaclePassive,
        TentacleActive,
        Ssh,

        /// <summary>
        /// A listening Tentacle, which discovery reaches on the Tentacle port: the same value as
        /// TentaclePassive.
        /// </summary>
        Tentacle = TentaclePassive
    }
}
