// The project's environment specification, written from its caller (MachineEligibleForReleaseMachineFilter in 003's ScheduledJobs), which passes environment ids as such specifications.
namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Names one environment a query is limited to, by its id.
/// </summary>
public interface IEnvironmentSpecification
{
    string Value { get; }
}
