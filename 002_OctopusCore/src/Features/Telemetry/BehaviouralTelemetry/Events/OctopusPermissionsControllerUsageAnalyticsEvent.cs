/*
 * Turns one Kubernetes agent health check and its OPC metrics into a system event. Version and
 * namespace UID are always sent, falling back to "Unknown". Every other metric is nullable and is
 * left out when absent rather than sent as a placeholder. Counts are sent as integer text and
 * average durations with three decimals, and no value here is anonymized.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Features.Telemetry.Models;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    /// <summary>
    /// An analytics event that captures metrics from the OPC on the Kubernetes Agent.
    /// </summary>
    public class OctopusPermissionsControllerUsageAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public OctopusPermissionsControllerUsageAnalyticsEvent(
            DateTimeOffset time,
            KubernetesAgentHealthCheckInformation healthCheckInformation,
            OpcMetrics metrics) : base("Octopus Permissions Controller Usage", time)
        {
            // OPC Version and UID
            SetEventProperty("OPC Version", healthCheckInformation.OctopusPermissionsControllerVersion?.ToString() ?? "Unknown");
            SetEventProperty("System Namespace UID", metrics.SystemNamespaceUid ?? "Unknown");
            
            // Resource counts
            SetEventPropertyIfNotNull("WSA Total Count", metrics.WSATotalCount?.ToString());
            // Each ?.ToString() turns a null metric into a null string, which
            // SetEventPropertyIfNotNull skips because no default is given. A count of 12 is sent
            // as "12".
            SetEventPropertyIfNotNull("CWSA Total Count", metrics.CWSATotalCount?.ToString());
            SetEventPropertyIfNotNull("Service Accounts Total", metrics.ServiceAccountsTotal?.ToString());
            SetEventPropertyIfNotNull("Roles Total", metrics.RolesTotal?.ToString());
            SetEventPropertyIfNotNull("Cluster Roles Total", metrics.ClusterRolesTotal?.ToString());
            SetEventPropertyIfNotNull("Role Bindings Total", metrics.RoleBindingsTotal?.ToString());
            SetEventPropertyIfNotNull("Cluster Role Bindings Total", metrics.ClusterRoleBindingsTotal?.ToString());
            
            // Scope metrics
            SetEventPropertyIfNotNull("Distinct Scopes Total", metrics.DistinctScopesTotal?.ToString());
            // Scope counts follow the same rule: present values are sent as text, and missing ones
            // are omitted.
            SetEventPropertyIfNotNull("Scopes With Projects Total", metrics.ScopesWithProjectsTotal?.ToString());
            SetEventPropertyIfNotNull("Scopes With Environments Total", metrics.ScopesWithEnvironmentsTotal?.ToString());
            SetEventPropertyIfNotNull("Scopes With Tenants Total", metrics.ScopesWithTenantsTotal?.ToString());
            SetEventPropertyIfNotNull("Scopes With Steps Total", metrics.ScopesWithStepsTotal?.ToString());
            SetEventPropertyIfNotNull("Scopes With Spaces Total", metrics.ScopesWithSpacesTotal?.ToString());
            SetEventPropertyIfNotNull("Target Namespaces Total", metrics.TargetNamespacesTotal?.ToString());
            
            // Request metrics - Total Requests
            SetEventPropertyIfNotNull($"Total Requests Processed", metrics.TotalRequestsProcessed?.ToString());
            // Matched and not-matched counts are checked separately, so one can appear without the
            // other.
            SetEventPropertyIfNotNull("Scope Matched Requests", metrics.ScopeMatchedRequests?.ToString());
            SetEventPropertyIfNotNull("Scope Not Matched Requests", metrics.ScopeNotMatchedRequests?.ToString());
            
            // Reconciliation metrics - WSA
            SetEventPropertyIfNotNull("WSA Average Reconciliation Duration Seconds", metrics.WSAAvgReconciliationDurationSeconds?.ToString("F3"));
            // The average duration just above uses "F3", which rounds to three decimals in the
            // current culture. For example, 0.12345 gives "0.123", with a comma separator under
            // some cultures.
            SetEventPropertyIfNotNull("WSA Successful Reconciliations", metrics.WSASuccessfulReconciliations?.ToString());
            SetEventPropertyIfNotNull("WSA Failed Reconciliations", metrics.WSAFailedReconciliations?.ToString());
            
            // Reconciliation metrics - CWSA
            SetEventPropertyIfNotNull("CWSA Average Reconciliation Duration Seconds", metrics.CWSAAvgReconciliationDurationSeconds?.ToString("F3"));
            // The CWSA figures mirror the WSA block, and each success and failure count is omitted
            // independently when null.
            SetEventPropertyIfNotNull("CWSA Successful Reconciliations", metrics.CWSASuccessfulReconciliations?.ToString());
            SetEventPropertyIfNotNull("CWSA Failed Reconciliations", metrics.CWSAFailedReconciliations?.ToString());
        }
    }
}
