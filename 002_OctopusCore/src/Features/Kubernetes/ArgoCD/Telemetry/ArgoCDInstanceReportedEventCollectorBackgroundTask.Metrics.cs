using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Telemetry;

public partial class ArgoCDInstanceReportedEventCollectorBackgroundTask
{
    /// <summary>
    /// Counts the applications each gateway reports, in every space, and how many of them carry
    /// the project and environment annotations that make them managed by this server. A gateway
    /// with no applications reports zeros.
    /// </summary>
    async Task<IReadOnlyList<ArgoGatewayMetrics>> CollectApplicationMetrics(CancellationToken cancellationToken)
    {
        var gateways = await argoCDGatewayStore
            .AsUserWithAllPermissions("Telemetry counts the applications of every space")
            .Query()
            .ToListAsync(cancellationToken);

        var applications = await argoCDApplicationStore
            .AsUserWithAllPermissions("Telemetry counts the applications of every space")
            .Query()
            .ToListAsync(cancellationToken);

        var applicationsByGateway = applications
            .Where(a => a.ArgoCDGatewayId is not null)
            .ToLookup(a => a.ArgoCDGatewayId!);

        return gateways.Select(gateway =>
        {
            var gatewayApplications = applicationsByGateway[gateway.Id].ToList();
            return new ArgoGatewayMetrics(
                gateway.Name,
                gateway.SpaceId,
                gatewayApplications.Count,
                gatewayApplications.Count(a => a.IsOctopusManagedApplication()));
        }).ToList();
    }
}
