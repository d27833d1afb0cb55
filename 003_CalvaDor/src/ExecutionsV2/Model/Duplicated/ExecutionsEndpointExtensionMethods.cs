/*
 * Gets the Tentacle endpoint settings from an execution endpoint. A plain Tentacle endpoint is
 * itself the configuration, and a Kubernetes Tentacle endpoint supplies its
 * TentacleEndpointConfiguration property. Any other endpoint kind returns false with a null
 * output, so callers must check the return value before using the configuration.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

/// <summary>
/// This is a duplication of CalvaDor.Extensions.Deployments.Execution.Legacy.ExecutionsEndpointsExtensionMethods .
/// It was created to allow that to be moved to a common repo, and will be removed when the legacy execution system is removed from octopus.
/// </summary>
public static class ExecutionsEndpointExtensionMethods
{
    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored",
        Justification = "Existing issue, fix when touching.", Scope = "member", Target = "~M:CalvaDor.Extensions.Deployments.Execution.Legacy.ExecutionsEndpointExtensionMethods.TryGetTentacleEndpointConfiguration(Octopus.Core.ExecutionsV2.Machines.Endpoints.ExecutionsEndpoint,Octopus.Core.ExecutionsV2.Machines.Endpoints.IExecutionsTentacleEndpoint@)~System.Boolean")]
    [SuppressMessage("Minor Code Smell", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "Existing issue, fix when touching.", Scope = "member", Target = "~M:CalvaDor.Extensions.Deployments.Execution.Legacy.ExecutionsEndpointExtensionMethods.TryGetTentacleEndpointConfiguration(Octopus.Core.ExecutionsV2.Machines.Endpoints.ExecutionsEndpoint,Octopus.Core.ExecutionsV2.Machines.Endpoints.IExecutionsTentacleEndpoint@)~System.Boolean")]
    public static bool TryGetTentacleEndpointConfiguration(this ExecutionsEndpoint endpoint,
                                                           [NotNullWhen(true)] out IExecutionsTentacleEndpoint? configuration)
    {
        // The plain Tentacle case is checked first, and the endpoint itself is handed back through
        // its IExecutionsTentacleEndpoint view.
        if (endpoint is ExecutionsTentacleEndpoint tentacleEndpoint)
        {
            configuration = tentacleEndpoint;
            return true;
        }

        if (endpoint is ExecutionsKubernetesTentacleEndpoint kubernetesEndpoint)
        {
            // For Kubernetes the configuration comes from the endpoint's nested property, not from
            // the endpoint object.
            configuration = kubernetesEndpoint.TentacleEndpointConfiguration;
            return true;
        }

        // A null endpoint also ends up here, because a type pattern never matches null.
        configuration = null;
        return false;
    }
}
