/*
 * Applies the application's standard Entity Framework setup to an options builder for
 * OctopusDbContext. The constructor only stores injected services. Configure reads the connection
 * string once and passes it to SQL Server and, when enabled, to the timeout-diagnostics
 * interceptor. It then chains the custom extensions that take the encryption, clock, tracker and
 * container identifier, registers the retry interceptors and attaches the logger factory last.
 * Configure changes the builder it was given and returns that same builder, so callers can keep
 * chaining on it.
 */
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Interceptors;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Diagnostics;
using Octopus.Core.Security.MasterKey;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Persistence.Database
{
    /// <summary>
    /// Holds no state beyond the injected services, so one instance can configure any number of
    /// builders, and each Configure call reads the connection string again.
    /// </summary>
    public class OctopusDbContextOptionsBuilder
    {
        /// <summary>
        /// Typed as ILoggerFactory but filled from the EntityFrameworkLoggerFactoryWrapper
        /// constructor argument; Entity Framework uses it for its own logging.
        /// </summary>
        readonly ILoggerFactory entityFrameworkLoggerFactory;
        readonly IMasterKeyEncryption masterKeyEncryption;
        readonly EntityTypeConfigurationFactory factory;
        readonly ContainerProvenance containerProvenance;
        readonly ISqlConnectionStringProvider connectionStringProvider;
        readonly DbContextTracker dbContextTracker;
        readonly Serilog.ILogger logger;
        readonly IClock clock;
        readonly ITransactionTelemetry telemetry;

        public OctopusDbContextOptionsBuilder(EntityFrameworkLoggerFactoryWrapper entityFrameworkLoggerFactory,
                                              IMasterKeyEncryption masterKeyEncryption,
                                              EntityTypeConfigurationFactory factory,
                                              ContainerProvenance containerProvenance,
                                              ISqlConnectionStringProvider connectionStringProvider,
                                              DbContextTracker dbContextTracker,
                                              Serilog.ILogger logger,
                                              IClock clock,
                                              ITransactionTelemetry telemetry)
        {
            this.entityFrameworkLoggerFactory = entityFrameworkLoggerFactory;
            this.masterKeyEncryption = masterKeyEncryption;
            this.factory = factory;
            this.containerProvenance = containerProvenance;
            this.connectionStringProvider = connectionStringProvider;
            this.dbContextTracker = dbContextTracker;
            this.logger = logger;
            this.clock = clock;
            this.telemetry = telemetry;
        }
        
        public DbContextOptionsBuilder Configure(DbContextOptionsBuilder<OctopusDbContext> dbContextOptionsBuilder)
        {
            // Read once per call so that SQL Server and the timeout-diagnostics interceptor see
            // the same string.
            var connectionString = connectionStringProvider.GetConnectionString();
            // CommandTimeout is in seconds, so each command may run for up to 60 seconds before
            // the client gives up on it. The two retry interceptors at the end of this chain are
            // registered on every call, whatever the environment.
            dbContextOptionsBuilder.UseSqlServer(connectionString,
                                                 sqlServerOptions => { sqlServerOptions.CommandTimeout(60); })
                                   .UseJsonConverter(factory)
                                   .UseMasterKeyEncryption(masterKeyEncryption)
                                   .UseBumpLastModified(clock)
                                   .UseDbContextTracking(dbContextTracker, telemetry)
                                   .CacheModelUsingContainerIdentifier(containerProvenance.ContainerIdentifier)
                                   .AddTinyTypeSupport()
                                   .AddReferenceCollectionSupport()
                                   .AddRelationalFunctionSupport()
                                   .AddInterceptors(new IInterceptor[] {new BeginNamedTransactionWithRetryInterceptor(logger), new OpenConnectionWithRetryInterceptor(logger)});

            // AddInterceptors appends to the interceptors already registered, so the diagnostics
            // interceptor joins the two retry interceptors rather than replacing them; it is added
            // only when this environment check passes.
            if (TimeoutDiagnosticsEnvironmentVariable.IsEnabled)
            {
                dbContextOptionsBuilder.AddInterceptors(new IInterceptor[] {new TimeoutDiagnosticsInterceptor(logger, connectionString, dbContextTracker)});
            }

            dbContextOptionsBuilder.UseLoggerFactory(entityFrameworkLoggerFactory);

            // Returned as the non-generic base type, but it is the same instance that was passed
            // in.
            return dbContextOptionsBuilder;
        }
    }
}
