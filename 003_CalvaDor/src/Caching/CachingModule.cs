/*
 * Registers with Autofac the data-version tag providers used by the caching filters, plus a SQL
 * Server backed IDistributedCache. The generic table provider is built per dependency for whatever
 * model type is requested, and attribute filtering is applied to its constructor parameters. The
 * distributed cache is built once per root lifetime scope.
 */
using System;
using Autofac;
using Autofac.Features.AttributeFilters;
using Microsoft.Extensions.Caching.SqlServer;
using Octopus.Core.RelationalStorage;
using CalvaDor.Caching.DataVersion;

namespace CalvaDor.Caching
{
    /// <summary>
    /// Autofac module which registers the types against the container.
    /// </summary>
    public class CachingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<EventDataVersionTagProvider>();
            builder.RegisterType<CompositeDataVersionTagProvider>();
            builder.RegisterGeneric(typeof(TableDataVersionTagProvider<>))
                .As(typeof(IDataVersionTagProvider<>))
                .InstancePerDependency()
                .WithAttributeFiltering();

            builder.Register(c =>
                {
                    // The connection string is read only when this shared cache is first resolved,
                    // so later changes to it do not reach this instance.
                    var connStr = c.Resolve<ISqlConnectionStringProvider>().GetConnectionString();

                    return new SqlServerCache(new SqlServerCacheOptions
                    {
                        ConnectionString = connStr,
                        SchemaName = "dbo",
                        TableName = "DistributedCache",

                        //Ensure that expired items are regularly removed; but not often, default is 30 minutes.
                        ExpiredItemsDeletionInterval = TimeSpan.FromMinutes(5)
                    });
                })
                .InstancePerRootLifetimeScope()
                .As<Microsoft.Extensions.Caching.Distributed.IDistributedCache>();
        }
    }
}
