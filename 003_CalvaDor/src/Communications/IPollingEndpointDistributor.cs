namespace CalvaDor.Communications
{
    /// <summary>
    /// Distribute polling endpoints to polling tentacles
    /// </summary>
    public interface IPollingEndpointDistributor
    {
        /// <summary>
        /// Start sending endpoints to tentacles
        /// </summary>
        void Start();
        /// <summary>
        /// Reconfigure applies changed settings to a distributor that is already running.
        /// </summary>
        void Reconfigure();
        /// <summary>
        /// Stop ends the sending of endpoints that Start began.
        /// </summary>
        void Stop();

        /// <summary>
        /// Evaluates the given array of tentacle thumbprints and performs a synchronous
        /// re-/configuration operation if any of the values is not found (aka 'missing') from the
        /// previously known to the tentacle registrations in the deployment target store. This method should
        /// be used by places where the caller knows the expected tentacle thumbprint value (since
        /// re-/configuration has recently happened), but the new thumbprint info still wasn't properly
        /// recorded into the deployment targets store.
        /// </summary>
        /// <param name="thumbprints">One ore more tentacle thumbprint values to check.</param>
        void ReconfigureIfMissingThumbprint(params string[] thumbprints);
    }
}
