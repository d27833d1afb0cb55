/*
 * An Autofac module that wires up Entity Framework. The options builder, configuration factory,
 * context tracker and logger factory wrapper each get one instance per root scope. It also
 * registers a factory for the Octopus context, whose options the registered options builder
 * configures.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Persistence.Database.EntityFramework;

namespace Octopus.Core.Persistence.Database
{
    public class EntityFrameworkModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<OctopusDbContextOptionsBuilder>().InstancePerRootLifetimeScope();
            builder.Register(c =>
                {
                    var settings = c.Resolve<IRelationalStorageJsonSerializerSettings>();
                    var cloner = c.Resolve<ICloner>();
                    return new EntityTypeConfigurationFactory(settings, cloner);
                })
                .InstancePerRootLifetimeScope()
                .As<EntityTypeConfigurationFactory>();

            builder.RegisterType<DbContextTracker>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<EntityFrameworkLoggerFactoryWrapper>().AsSelf().InstancePerRootLifetimeScope();

            // The options callback resolves OctopusDbContextOptionsBuilder from the scope
            // provider, so that registration above must stay in this module.
            builder.AddDbContextFactory<OctopusDbContext>((sp, options) => sp.GetRequiredService<OctopusDbContextOptionsBuilder>().Configure(options));
        }
    }
}
