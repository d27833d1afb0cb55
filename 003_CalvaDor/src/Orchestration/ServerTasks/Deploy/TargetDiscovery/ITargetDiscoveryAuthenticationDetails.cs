/*
 * Pairs a Type string with the name of the authentication method.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryAuthenticationDetails
    {
        string Type { get; }
        string AuthenticationMethod { get; }
    }
}
