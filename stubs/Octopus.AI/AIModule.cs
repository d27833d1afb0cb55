// Stand-in for the Octopus.AI library (outside code that no registry here serves): written from this program's calls.
using Autofac;
using Octopus.AI.Features.RecoveryAgent;

namespace Octopus.AI;

/// <summary>
/// Registers the library's recovery agents; the server's module (AIServerModule) registers what they
/// call back into: the chat context factory, the analytics observer, the conversation repository and
/// the AI proxy token provider.
/// </summary>
public class AIModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<RecoveryAgent>().AsSelf().InstancePerDependency();
        builder.RegisterType<RecoveryAgentAF>().AsSelf().InstancePerDependency();
    }
}
