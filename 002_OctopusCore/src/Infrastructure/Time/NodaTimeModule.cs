using Autofac;
using NodaTime;

namespace Octopus.Core.Infrastructure.Time
{
    public class NodaTimeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The system clock (and the .NET time provider) is a process-wide singleton, so ExternallyOwned keeps the container
            // from disposing it.
            builder.Register(_ => SystemClock.Instance).ExternallyOwned().InstancePerRootLifetimeScope();
            builder.Register(_ => TimeProvider.System).ExternallyOwned().InstancePerRootLifetimeScope();
            // Each user measures its own elapsed time, so every dependency gets a new stopwatch.
            builder.RegisterType<Octopus.Shared.Time.StopWatch>().As<Octopus.Shared.Time.IStopWatch>().InstancePerDependency();

            // The zoned clock uses the host's default time zone from the TZDB provider and the ISO
            // calendar, and is also exposed as IClock.
            builder.Register(c => new ZonedClock(c.Resolve<SystemClock>(),
                    DateTimeZoneProviders.Tzdb.GetSystemDefault(),
                    CalendarSystem.Iso))
                .AsSelf()
                .As<IClock>()
                .InstancePerRootLifetimeScope();
        }
    }
}
