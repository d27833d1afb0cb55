// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
// The library's live-status feature (the handlers behind its contracts) builds on the server's own
// types and is not rebuilt here: this module registers only the monitor cache that the server's
// gRPC interceptor and its monitor-deleted rule take.
using Autofac;
using Octopus.Observability.Features.Caching;

namespace Octopus.Observability;

public class ObservabilityModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<KubernetesMonitorCache>().AsSelf().SingleInstance();
    }
}
