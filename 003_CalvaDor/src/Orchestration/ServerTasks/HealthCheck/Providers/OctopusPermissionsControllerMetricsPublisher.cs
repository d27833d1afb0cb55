/*
 * Turns the raw Prometheus text that a Kubernetes agent health check carries for the permissions
 * controller into an OpcMetrics record, then reports it twice: as structured log properties and as
 * one backend analytics event. Publish is the entry point; it calls ParseRawPrometheusMetrics,
 * which flattens the text through SplitMetrics into a name-to-value dictionary and then reads each
 * field with the Parse helpers. Exceptions thrown while parsing, logging or sending are caught and
 * logged as warnings rather than rethrown to the caller. The injected logger, unit-of-work
 * executor and clock are only read, so the class keeps no mutable state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.Models;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class OctopusPermissionsControllerMetricsPublisher
    {
        readonly Serilog.ILogger logger;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IClock clock;

        public OctopusPermissionsControllerMetricsPublisher(Serilog.ILogger logger, IUnitOfWorkExecutor unitOfWorkExecutor, IClock clock)
        {
            this.logger = logger;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
        }

        /// <summary>
        /// Empty input and a null parse result each end with a warning, so no log entry or
        /// analytics event is produced for unusable data.
        /// </summary>
        public async Task Publish(KubernetesAgentHealthCheckInformation healthCheckInformation, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(healthCheckInformation.OctopusPermissionsControllerMetrics))
            {
                logger.Warning("Octopus Permissions Controller raw metrics variable contained no data");
                return;
            }

            try
            {
                var metrics = ParseRawPrometheusMetrics(healthCheckInformation.OctopusPermissionsControllerMetrics);
                if (metrics is null)
                {
                    logger.Warning("Failed to parse Octopus Permissions Controller raw metrics");
                    return;
                }

                // The log entry is written before the analytics call, so a failure inside the unit
                // of work still leaves the metrics recorded in the log.
                LogMetricsToSumologic(metrics, healthCheckInformation);
                await SendMetricsToAmplitude(metrics, healthCheckInformation, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to publish Octopus Permissions Controller raw metrics");
            }
        }

        /// <summary>
        /// Each non-empty line is split on spaces and kept only when exactly two tokens remain,
        /// e.g. "octopus_cwsa_total 3" becomes key "octopus_cwsa_total" with value "3". Lines with
        /// a trailing timestamp, "# TYPE" or "# HELP" lines, and label values containing spaces
        /// have other token counts and are dropped. ToDictionary throws on a repeated key, which
        /// reaches the catch in ParseRawPrometheusMetrics and makes the whole parse null.
        /// </summary>
        public static Dictionary<string, string> SplitMetrics(string rawMetrics)
        {
            return rawMetrics
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(l => l.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
        }

        /// <summary>
        /// Only an exact key matches, so a labelled series such as "name{...}" is never read here;
        /// a missing key or a value that is not an integer (e.g. "3.0") gives null.
        /// </summary>
        public static int? ParseSimpleMetric(Dictionary<string, string> metrics, string key)
        {
            if (metrics.TryGetValue(key, out var valueStr) && int.TryParse(valueStr, out var value))
                return value;
            return null;
        }

        /// <summary>
        /// Reads one label from a series whose value is expected to be 1 and returns null when no
        /// series of that name has a label block.
        /// </summary>
        public string? ParseStringMetric(Dictionary<string, string> metrics, string key, string label)
        {
            var snapshot = metrics
                .Where(kvp => kvp.Key.StartsWith(key + "{"))
                .ToList();

            switch (snapshot.Count)
            {
                case 0:
                    return null;
                case > 1:
                    logger.Debug("Found multiple entries for {MetricKey}, during the first value", key);
                    break;
            }

            // A value other than "1" is only logged at debug level; the label is still read from
            // the key.
            var (k, v) = snapshot.First();
            if (v != "1")
                logger.Debug("Found unexpected value ({Value}) for {MetricKey}, during the first value", v, key);

            // For 'x{namespace_uid="a",version="1"}' the brace split gives "x" and
            // 'namespace_uid="a",version="1"', and index 1 takes the labels. An empty "{}" leaves
            // one part, so the index throws and ParseRawPrometheusMetrics returns null.
            var labelSection = k.Split(new[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries)[1];
            // Pairs are split on commas and then on '=', and surrounding quotes are trimmed from
            // each value; a quoted value containing a comma, or a repeated label name, makes this
            // step throw.
            var labels = labelSection.Split(",")
                                     .Select(v => v.Split("="))
                                     .ToDictionary(kvp => kvp[0], kvp => kvp[1].Trim('"'));

            return labels.TryGetValue(label, out var name) ? name : null;
        }

        /// <summary>
        /// Adds the unlabelled series and every labelled series of exactly this name, e.g.
        /// 'octopus_roles_total{namespace="a"} 2' and '{namespace="b"} 3' give 5. Requiring "{"
        /// right after the prefix keeps longer metric names out. Unparsable values count as 0, and
        /// null means no series was found, which differs from a real total of 0. Integer Sum is
        /// checked, so overflow throws and the parse becomes null.
        /// </summary>
        public static int? ParseSummedIntMetric(Dictionary<string, string> metrics, string keyPrefix)
        {
            var matches = metrics.Where(kvp => kvp.Key.StartsWith(keyPrefix + "{") || kvp.Key == keyPrefix);

            if (!matches.Any())
                return null;

            return matches.Sum(kvp => int.TryParse(kvp.Value, out var val) ? val : 0);
        }

        /// <summary>
        /// Unlike ParseSummedIntMetric, the prefix is matched without "{", so any key starting with
        /// it qualifies. Each required label is a plain substring test on the whole key, and every
        /// one must be present.
        /// </summary>
        public static int? ParseFilteredIntMetric(Dictionary<string, string> metrics, string keyPrefix, params string[] requiredLabels)
        {
            var matches = metrics.Where(kvp =>
                kvp.Key.StartsWith(keyPrefix) &&
                requiredLabels.All(label => kvp.Key.Contains(label)));

            if (!matches.Any())
                return null;

            return matches.Sum(kvp => int.TryParse(kvp.Value, out var val) ? val : 0);
        }

        /// <summary>
        /// Same matching as ParseFilteredIntMetric, but values are parsed as doubles and unparsable
        /// ones add 0.0.
        /// </summary>
        public static double? ParseFilteredDoubleMetric(Dictionary<string, string> metrics, string keyPrefix, params string[] requiredLabels)
        {
            var matches = metrics.Where(kvp =>
                kvp.Key.StartsWith(keyPrefix) &&
                requiredLabels.All(label => kvp.Key.Contains(label)));

            if (!matches.Any())
                return null;

            return matches.Sum(kvp => double.TryParse(kvp.Value, out var val) ? val : 0.0);
        }

        /// <summary>
        /// Any exception from SplitMetrics or a helper is turned into a warning and a null result,
        /// so Publish sees only a record or null.
        /// </summary>
        public OpcMetrics? ParseRawPrometheusMetrics(string rawMetrics)
        {
            try
            {
                // Split the raw string into individual k8s metric lines
                var lines = SplitMetrics(rawMetrics);

                // Each average divides the success-filtered _sum by the _count, e.g. count 4 and
                // sum 2.0 give 0.5 seconds; a zero or missing count or sum gives null, which also
                // avoids dividing by zero. The quote before the controller type keeps
                // 'controller_type="workloadserviceaccount"' from matching the
                // clusterworkloadserviceaccount series.
                var opcMetrics = new OpcMetrics(
                    SystemNamespaceUid: ParseStringMetric(lines, "octopus_permissions_controller", "namespace_uid"),
                    WSATotalCount: ParseSummedIntMetric(lines, "octopus_wsa_total"),
                    CWSATotalCount: ParseSimpleMetric(lines, "octopus_cwsa_total"),
                    ServiceAccountsTotal: ParseSummedIntMetric(lines, "octopus_service_accounts_total"),
                    RolesTotal: ParseSummedIntMetric(lines, "octopus_roles_total"),
                    ClusterRolesTotal: ParseSimpleMetric(lines, "octopus_cluster_roles_total"),
                    RoleBindingsTotal: ParseSummedIntMetric(lines, "octopus_role_bindings_total"),
                    ClusterRoleBindingsTotal: ParseSimpleMetric(lines, "octopus_cluster_role_bindings_total"),
                    DistinctScopesTotal: ParseSimpleMetric(lines, "octopus_distinct_scopes_total"),
                    ScopesWithProjectsTotal: ParseSimpleMetric(lines, "octopus_scopes_with_projects_total"),
                    ScopesWithEnvironmentsTotal: ParseSimpleMetric(lines, "octopus_scopes_with_environments_total"),
                    ScopesWithTenantsTotal: ParseSimpleMetric(lines, "octopus_scopes_with_tenants_total"),
                    ScopesWithStepsTotal: ParseSimpleMetric(lines, "octopus_scopes_with_steps_total"),
                    ScopesWithSpacesTotal: ParseSimpleMetric(lines, "octopus_scopes_with_spaces_total"),
                    TargetNamespacesTotal: ParseSimpleMetric(lines, "octopus_target_namespaces_total"),
                    TotalRequestsProcessed: ParseSummedIntMetric(lines, "octopus_requests_total"),
                    ScopeMatchedRequests: ParseFilteredIntMetric(lines, "octopus_requests_total", "scope_matched=\"true\""),
                    ScopeNotMatchedRequests: ParseFilteredIntMetric(lines, "octopus_requests_total", "scope_matched=\"false\""),
                    WSAAvgReconciliationDurationSeconds: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"workloadserviceaccount\"", "result=\"success\"") is > 0 and var count
                                                         && ParseFilteredDoubleMetric(lines, "octopus_reconciliation_duration_seconds_sum", "controller_type=\"workloadserviceaccount\"", "result=\"success\"") is > 0 and var sum
                            ? sum / count
                            : null,
                    WSASuccessfulReconciliations: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"workloadserviceaccount\"", "result=\"success\""),
                    WSAFailedReconciliations: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"workloadserviceaccount\"", "result=\"failure\""),
                    CWSAAvgReconciliationDurationSeconds: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"clusterworkloadserviceaccount\"", "result=\"success\"") is > 0 and var cwsaCount
                                                          && ParseFilteredDoubleMetric(lines, "octopus_reconciliation_duration_seconds_sum", "controller_type=\"clusterworkloadserviceaccount\"", "result=\"success\"") is > 0 and var cwsaSum
                            ? cwsaSum / cwsaCount
                            : null,
                    CWSASuccessfulReconciliations: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"clusterworkloadserviceaccount\"", "result=\"success\""),
                    CWSAFailedReconciliations: ParseFilteredIntMetric(lines, "octopus_reconciliation_duration_seconds_count", "controller_type=\"clusterworkloadserviceaccount\"", "result=\"failure\"")
                );

                return opcMetrics;
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to parse raw Prometheus metrics");
                return null;
            }
        }

        /// <summary>
        /// Attaches the version, namespace UID and each metric field as properties on one
        /// information event; version and UID fall back to "Unknown". The null-conditional reads
        /// accept a null record, though Publish passes only a non-null one.
        /// </summary>
        void LogMetricsToSumologic(OpcMetrics? metrics, KubernetesAgentHealthCheckInformation healthCheckInformation)
        {
            logger
                .ForContext<OctopusPermissionsControllerMetricsPublisher>()
                .ForContextIfNotNull("OPCVersion", healthCheckInformation.OctopusPermissionsControllerVersion?.ToString() ?? "Unknown")
                .ForContextIfNotNull("SystemNamespaceUID", metrics?.SystemNamespaceUid ?? "Unknown")
                .ForContextIfNotNull("WSATotalCount", metrics?.WSATotalCount)
                .ForContextIfNotNull("CWSATotalCount", metrics?.CWSATotalCount)
                .ForContextIfNotNull("ServiceAccountsTotal", metrics?.ServiceAccountsTotal)
                .ForContextIfNotNull("RolesTotal", metrics?.RolesTotal)
                .ForContextIfNotNull("ClusterRolesTotal", metrics?.ClusterRolesTotal)
                .ForContextIfNotNull("RoleBindingsTotal", metrics?.RoleBindingsTotal)
                .ForContextIfNotNull("ClusterRoleBindingsTotal", metrics?.ClusterRoleBindingsTotal)
                .ForContextIfNotNull("DistinctScopesTotal", metrics?.DistinctScopesTotal)
                .ForContextIfNotNull("ScopesWithProjectsTotal", metrics?.ScopesWithProjectsTotal)
                .ForContextIfNotNull("ScopesWithEnvironmentsTotal", metrics?.ScopesWithEnvironmentsTotal)
                .ForContextIfNotNull("ScopesWithTenantsTotal", metrics?.ScopesWithTenantsTotal)
                .ForContextIfNotNull("ScopesWithStepsTotal", metrics?.ScopesWithStepsTotal)
                .ForContextIfNotNull("ScopesWithSpacesTotal", metrics?.ScopesWithSpacesTotal)
                .ForContextIfNotNull("TargetNamespacesTotal", metrics?.TargetNamespacesTotal)
                .ForContextIfNotNull("TotalRequestsProcessed", metrics?.TotalRequestsProcessed)
                .ForContextIfNotNull("ScopeMatchedRequests", metrics?.ScopeMatchedRequests)
                .ForContextIfNotNull("ScopeNotMatchedRequests", metrics?.ScopeNotMatchedRequests)
                .ForContextIfNotNull("WSAAvgReconciliationDurationSeconds", metrics?.WSAAvgReconciliationDurationSeconds)
                .ForContextIfNotNull("WSASuccessfulReconciliations", metrics?.WSASuccessfulReconciliations)
                .ForContextIfNotNull("WSAFailedReconciliations", metrics?.WSAFailedReconciliations)
                .ForContextIfNotNull("CWSAAvgReconciliationDurationSeconds", metrics?.CWSAAvgReconciliationDurationSeconds)
                .ForContextIfNotNull("CWSASuccessfulReconciliations", metrics?.CWSASuccessfulReconciliations)
                .ForContextIfNotNull("CWSAFailedReconciliations", metrics?.CWSAFailedReconciliations)
                .Information("Octopus permissions controller metrics gathered");
        }

        /// <summary>
        /// Runs inside a unit of work that supplies the analytics service and a token. The event
        /// time is taken from the clock when the delegate runs, and the delegate returns true
        /// because Execute expects a bool result; the method's own name is passed as the last
        /// argument.
        /// </summary>
        async Task SendMetricsToAmplitude(OpcMetrics metrics, KubernetesAgentHealthCheckInformation healthCheckInformation, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<Core.Features.Telemetry.BehaviouralTelemetry.Amplitude.IAmplitudeAnalyticsService, bool>(async (amplitudeAnalyticsService, ct) =>
                {
                    var permissionsControllerUsageAnalyticsEvent = new OctopusPermissionsControllerUsageAnalyticsEvent(clock.GetUtcTime(), healthCheckInformation, metrics);
                    await amplitudeAnalyticsService.PostBackendEvents([permissionsControllerUsageAnalyticsEvent], ct);
                    return true;
                },
                cancellationToken,
                nameof(SendMetricsToAmplitude));
        }
    }
}
