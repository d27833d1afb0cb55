/*
 * Three states of a tentacle health check; InProgress is the default value.
 */
namespace CalvaDor.Orchestration.Health
{
    public enum TentacleHealthCheckState
    {
        InProgress,
        Complete,
        Failed
    }
}
