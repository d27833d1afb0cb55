/*
 * Reduces credentials to a single Type string.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface IAwsCredentials
    {
        string Type { get; }
    }
}
