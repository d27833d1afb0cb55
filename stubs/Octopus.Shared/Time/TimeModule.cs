// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Autofac;
using Octopus.Time;

namespace Octopus.Shared.Time;

/// <summary>Registers the clock that reads the machine's time and the sleep that waits for real, one of each per container.</summary>
public class TimeModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterInstance(DefaultClock.Instance).As<IClock>();
        builder.RegisterType<Sleep>().As<ISleep>().SingleInstance();
    }
}
