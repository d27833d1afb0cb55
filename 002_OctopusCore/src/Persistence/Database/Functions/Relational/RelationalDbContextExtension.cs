using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    /// <summary>
    /// To route:
    /// <code>QueryCompilationContext.CreateQueryExecutor -> IQuerySqlGeneratorFactory which builds the QuerySqlGenerator</code>
    /// 
    /// QuerySqlGenerator:
    /// <code>
    ///     public new virtual QuerySqlGenerator Create([NotNull] QueryCompilationContext queryCompilationContext)
    ///         => new QuerySqlGenerator(Dependencies, queryCompilationContext);
    /// </code>
    /// 
    /// IQuerySqlGeneratorFactory:
    /// described as
    /// <code>
    ///     The query SQL generator factory that should be used with the SQL Server ADO.NET provider.
    ///     This type is typically used by database providers (and other extensions).
    ///     It is generally not used in application code.
    ///     The service lifetime is Scoped. This means that each System.Data.Common.DbConnection instance will use its own instance of this service.
    ///     The implementation may depend on other services registered with any lifetime.
    ///     The implementation does not need to be thread-safe.
    /// </code>
    /// </summary>
    public sealed class RelationalDbContextExtension : IDbContextOptionsExtension
    {
        public RelationalDbContextExtension()
        {
            Info = new RelationalDbContextOptionsExtensionInfo(this);
        }

        public void ApplyServices(IServiceCollection services)
        {
            // TryAdd through the relational services builder adds this plugin alongside other
            // translator plugins without registering it twice.
            new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<IMethodCallTranslatorPlugin, RelationalMethodCallTranslatorPlugin>();

            // This is a plain Add, not TryAdd. When a single service is resolved, the last
            // registration wins, so this must come after the provider's own registration.
            services.AddScoped<IQueryableMethodTranslatingExpressionVisitorFactory,
                OctoSqlServerQueryableMethodTranslatingExpressionVisitorFactory>();
            // The same last-registration-wins rule applies here, and the lifetime is singleton
            // rather than scoped.
            services.AddSingleton<IQuerySqlGeneratorFactory, RelationalQueryableExtensionSqlGeneratorFactory>();
        }

        /// <summary>
        /// There are no option values to check.
        /// </summary>
        public void Validate(IDbContextOptions options) { }

        public DbContextOptionsExtensionInfo Info { get; }
    }
}
