/*
 * Reduces an assumed role to a single Type string.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface IAwsAssumedRole
    {
        string Type { get; }
    }
}
