/*
 * A single anomaly rule: it checks one server task, returns a rule result, and gives its name
 * through the RuleName method.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;

public interface IDetectServerTaskExecutionAnomalyRule
{
    Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(ServerTask serverTask, CancellationToken cancellationToken);
    string RuleName();
}
