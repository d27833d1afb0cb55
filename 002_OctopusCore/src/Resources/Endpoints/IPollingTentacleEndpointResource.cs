namespace Octopus.Core.Resources.Endpoints
{
    /// <summary>
    /// A polling agent's endpoint as the API shows it: the agent connects to the server, so its Uri
    /// is the poll:// address it polls with, and no proxy is involved.
    /// </summary>
    public interface IPollingTentacleEndpointResource : ITentacleEndpointResource
    {
    }
}
