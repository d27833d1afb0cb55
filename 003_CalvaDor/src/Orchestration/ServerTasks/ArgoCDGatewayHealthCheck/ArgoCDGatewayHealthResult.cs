/*
 * Base record for a gateway health check outcome, holding only its status.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

public abstract record ArgoCDGatewayHealthResult(ArgoCDGatewayHealthStatus HealthStatus);
