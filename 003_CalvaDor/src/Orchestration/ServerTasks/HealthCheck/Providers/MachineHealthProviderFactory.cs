/*
 * Chooses the health provider for a machine from its endpoint's runtime type, then resolves that
 * provider from an Autofac index keyed by provider type.
 */
using System;
using Autofac.Features.Indexed;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class MachineHealthProviderFactory : IMachineHealthProviderFactory
{
    readonly IIndex<Type, IMachineHealthProvider> providers;

    public MachineHealthProviderFactory(IIndex<Type, IMachineHealthProvider> providers)
    {
        this.providers = providers;
    }

    public IMachineHealthProvider Get(Machine machine)
    {
        Type provider;

        // Cases match in order, so a Kubernetes tentacle endpoint is picked before the general
        // ITentacleEndpoint case. A null or unmatched endpoint falls to the virtual target
        // provider.
        switch (machine.Endpoint)
        {
            case KubernetesTentacleEndpoint:
                provider = typeof(KubernetesTentacleHealthProvider);
                break;
            case ITentacleEndpoint:
                provider = typeof(TentacleHealthProvider);
                break;
            case SshEndpoint:
                provider = typeof(SshEndpointHealthProvider);
                break;
            case OfflineDropEndpoint:
                provider = typeof(OfflineDropHealthProvider);
                break;
            default:
                provider = typeof(VirtualTargetHealthProvider);
                break;
        }

        // Every type chosen above is registered under its own type as key in
        // MachineHealthProviderModule.
        return providers[provider];
    }
}
