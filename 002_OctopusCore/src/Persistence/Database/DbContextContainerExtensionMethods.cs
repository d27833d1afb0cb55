/*
 * Registers Entity Framework Core context factory services in an Autofac container and builds
 * context options for each lifetime scope. The options start with no extensions and get an
 * application service provider over the scope they are resolved from. The optional callback then
 * configures them and can resolve services through that provider.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;

namespace Octopus.Core.Persistence.Database
{
    public static class DbContextContainerExtensionMethods
    {
        //    https://github.com/aspnet/EntityFramework/blob/fc810cd60930e962d5e0642abe457367d96f7bbd/src/Microsoft.Extensions.DependencyInjection/EntityFrameworkServiceCollectionExtensions.cs

        public static ContainerBuilder AddDbContextFactory<TContext>(this ContainerBuilder builder, Action<IServiceProvider, DbContextOptionsBuilder<TContext>>? optionsAction)
            where TContext : DbContext
        {
            // Makes IServiceProvider resolvable through Autofac, so components can depend on the
            // plain provider interface.
            builder.RegisterType<Autofac.Extensions.DependencyInjection.AutofacServiceProvider>().As<IServiceProvider>();
            // Builds the options once per lifetime scope and exposes that one instance as both the
            // generic and the non-generic options type.
            builder.Register(ctx => CreateDbContextOptions(ctx, optionsAction))
                .As<DbContextOptions<TContext>>()
                .As<DbContextOptions>()
                .InstancePerLifetimeScope();

            // One factory source is shared by the root scope and all scopes below it, while each
            // lifetime scope gets its own factory.
            builder.RegisterType<DbContextFactorySource<TContext>>().As<IDbContextFactorySource<TContext>>().InstancePerRootLifetimeScope();
            builder.RegisterType<DbContextFactory<TContext>>().As<IDbContextFactory<TContext>>().InstancePerLifetimeScope();

            return builder;
        }

        static DbContextOptions<TContext> CreateDbContextOptions<TContext>(
            IComponentContext componentContext,
            Action<IServiceProvider, DbContextOptionsBuilder<TContext>>? optionsAction)
            where TContext : DbContext
        {
            // The provider wraps the scope that resolves the options, so anything the callback
            // resolves comes from that same scope.
            var applicationServiceProvider = new Autofac.Extensions.DependencyInjection.AutofacServiceProvider(componentContext.Resolve<ILifetimeScope>());
            var builder = new DbContextOptionsBuilder<TContext>(
                new DbContextOptions<TContext>(new Dictionary<Type, IDbContextOptionsExtension>()));

            builder.UseApplicationServiceProvider(applicationServiceProvider);

            // With a null callback, the options carry only the application service provider.
            optionsAction?.Invoke(applicationServiceProvider, builder);
            return builder.Options;
        }
    }
}
