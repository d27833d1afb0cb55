/*
 * Builds the send routing for the NServiceBus SQL Server transport. A fixed table maps each of
 * four endpoint names to the command and side-effect message types that endpoint handles. One
 * static method walks that table and registers each type against its endpoint on the given routing
 * settings. There is no instance state: the table is built once per process and is only read after
 * that.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

public class EndpointCommandRoutingTable
{
    /// <summary>
    /// The key is the destination endpoint name and the value is the list of message types sent
    /// there. The four lists hold 5, 7, 1 and 9 types, 22 in all. No type appears under two
    /// endpoints, so each type has exactly one destination.
    /// </summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyList<Type>> HandlingEndpointToCommands =
        new Dictionary<string, IReadOnlyList<Type>>
        {
            {
                "ExecutionsEndpoint", new List<Type>
                {
                    typeof(RunPackageRetentionSideEffect),
                    typeof(HealthCheckCommand),
                    typeof(EmailCommand),
                    typeof(DeleteProcessExecutionCommand),
                    typeof(DeleteProcessExecutionSideEffect)
                }
            },
            {
                "CoreEndpoint",
                new List<Type>
                {
                    typeof(AppendSingleEventToTaskLogSideEffect),
                    typeof(AppendToTaskLogSideEffect),
                    typeof(LogCalamariTimedOperationSideEffect),
                    typeof(LogCalamariDeploymentMetricSideEffect),
                    typeof(ProcessScriptOutputActionsSideEffect),
                    typeof(CreateManualInterventionInterruptionCommand),
                    typeof(PersistUpdatedExecutionMachineVariablesCommand)
                }
            },
            {
                "AtMostOnceExecutionsEndpoint",
                new List<Type>
                {
                    typeof(StartScriptAtMostOnceSideEffect)
                }
            },
            {
                "LowDbUsageExecutionsEndpoint",
                new List<Type>
                {
                    typeof(StartScriptSideEffect),
                    typeof(CheckScriptStatusSideEffect),
                    typeof(CleanUpTentacleWorkspaceSideEffect),
                    typeof(CollectArtifactsSideEffect),
                    typeof(CompleteScriptSideEffect),
                    typeof(StartKubernetesPackageInstallationScriptSideEffect),
                    typeof(StartPackageInstallationScriptSideEffect),
                    typeof(StartKubernetesScriptSideEffect),
                    typeof(CancelScriptSideEffect)
                }
            }
        };

    public static void ApplyCommandRoutingToEndpoint(RoutingSettings<SqlServerTransport> routingSettings)
    {
        // Visits every endpoint entry and every type in it, so after one call all 22 types are
        // routed. An empty list would register nothing for that endpoint.
        foreach ((string name, IReadOnlyList<Type> types) in HandlingEndpointToCommands)
        {
            foreach (var type in types)
            {
                routingSettings.RouteToEndpoint(type, name);
            }
        }
    }
}
