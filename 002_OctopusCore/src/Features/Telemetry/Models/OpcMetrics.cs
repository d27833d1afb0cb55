/*
 * Keeps one set of metrics in an immutable positional record, so sets compare by value and can be
 * copied with changes through with-expressions.
 */
namespace Octopus.Core.Features.Telemetry.Models;

/// <summary>
/// Every member is nullable, so each metric can be absent on its own. Null means not reported
/// rather than zero; counts are int? and averages are double?.
/// </summary>
public record OpcMetrics(
    string? SystemNamespaceUid,
    int? WSATotalCount,
    int? CWSATotalCount,
    int? ServiceAccountsTotal,
    int? RolesTotal,
    int? ClusterRolesTotal,
    int? RoleBindingsTotal,
    int? ClusterRoleBindingsTotal,
    int? DistinctScopesTotal,
    int? ScopesWithProjectsTotal,
    int? ScopesWithEnvironmentsTotal,
    int? ScopesWithTenantsTotal,
    int? ScopesWithStepsTotal,
    int? ScopesWithSpacesTotal,
    int? TargetNamespacesTotal,
    int? TotalRequestsProcessed,
    int? ScopeMatchedRequests,
    int? ScopeNotMatchedRequests,
    double? WSAAvgReconciliationDurationSeconds,
    int? WSASuccessfulReconciliations,
    int? WSAFailedReconciliations,
    double? CWSAAvgReconciliationDurationSeconds,
    int? CWSASuccessfulReconciliations,
    int? CWSAFailedReconciliations
);
