/*
 * Configures an NServiceBus endpoint that runs on SQL Server. The configuration covers the
 * transport, saga persistence, JSON serialization, the claim-check data bus, metrics,
 * recoverability, assembly scanning and message concurrency. The transport and persistence share
 * the "NSB" schema. Queue peeking and concurrency settings are read from environment variables
 * named OCTOPUS__NServiceBus__{endpointName}__..., keyed by the endpoint name held in the
 * configuration's settings. When a variable is unset or invalid, the code uses a built-in or
 * per-endpoint default. Transport connections are opened on demand by a factory that retries the
 * open and disposes the connection if opening fails.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NServiceBus;
using NServiceBus.Configuration.AdvancedExtensibility;
using NServiceBus.ClaimCheck;
using NServiceBus.Faults;
using NServiceBus.Pipeline;
using NServiceBus.Settings;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.ServiceBus.DataBus;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus.Routing;
using NServiceBus.Transport.SqlServer;
using NServiceBus.Persistence.Sql;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using SqlServerTransport = NServiceBus.SqlServerTransport;
using Serilog;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Infrastructure.ServiceBus;

public static class EndpointConfigurationExtensionMethods
{
    /// <summary>
    /// Schema used by both the SQL Server transport queues and SQL persistence, so all NServiceBus
    /// tables live in the same schema.
    /// </summary>
    private const string DefaultSchema = "NSB";

    /// <summary>
    /// Fallback peek delay, applied when no valid override is supplied; it equals the lowest value
    /// ConfigurePeekDelay accepts from the environment.
    /// </summary>
    static readonly int DefaultQueuePeekerDelayMs = 100;

    /// <summary>
    /// Assembly file names that are never scanned; ConfigureAssemblyScanner merges these with the
    /// caller's list.
    /// </summary>
    static readonly string[] AssembliesToExcludeForEndpoint =
    {
        "ReportPortal.NUnitExtension.dll",
        "Mono.TextTemplating.dll",
        "Microsoft.EntityFrameworkCore.Design.dll"
    };

    /// <summary>
    /// Multiplier applied to the processor count when no explicit concurrency is configured; names
    /// must match exactly. For example, on 8 cores ExecutionsEndpoint gets 16 concurrent messages,
    /// AtMostOnceExecutionsEndpoint gets 512, and an unlisted endpoint gets 8.
    /// </summary>
    static double DefaultCoreCountMultiplier(string endpointName) => endpointName switch
    {
        "CoreEndpoint" => 2,
        "MessageBusEndpoint" => 2,
        "ExecutionsEndpoint" => 2,
        "AtMostOnceExecutionsEndpoint" => 64,
        "LowDbUsageExecutionsEndpoint" => 64,
        "LongRunningNetworkBoundAtMostOnceEndpoint" => 64,
        _ => 1 // Used for the default endpoint
    };

    /// <summary>
    /// Builds the SQL Server transport, applies queue peeker overrides to that same instance, then
    /// registers it and returns its routing settings so the caller can add routes.
    /// </summary>
    public static RoutingSettings<SqlServerTransport> ConfigureTransport(
        this EndpointConfiguration endpointConfiguration,
        string connectionString,
        TransportTransactionMode sqlServerTransportTransactionMode,
        ILogger logger)
    {
        // The factory runs each time the transport needs a connection, so every call opens a fresh
        // connection through OpenSqlConnection.
        var transport = new SqlServerTransport(async ct => await OpenSqlConnection(connectionString, logger, ct))
        {
            DefaultSchema = DefaultSchema,
            TransportTransactionMode = sqlServerTransportTransactionMode
        };

        ConfigureQueuePeeker(endpointConfiguration, transport, logger);
        return endpointConfiguration.UseTransport(transport);
    }

    public static void LogCriticalErrors(this EndpointConfiguration endpointConfiguration, ILogger logger)
    {
        // The critical-error action only logs the error as a warning; it takes no other step such
        // as stopping the endpoint.
        endpointConfiguration.DefineCriticalErrorAction(async (x, _) =>
        {
            logger.Warning(x.Exception, "NServiceBus Error: {Message}", x.Error);
            // Awaiting a completed task only satisfies the async delegate signature; the action
            // does no asynchronous work.
            await Task.CompletedTask.ConfigureAwait(false);
        });
    }

    public static void ConfigureMetrics(this EndpointConfiguration endpointConfiguration, ServiceBusMetricProducer serviceBusMetricProducer)
    {
        // Subscribes to every duration and signal probe that the metrics feature exposes, and
        // forwards each event to the metric producer under the probe's name.
        endpointConfiguration.EnableMetrics().RegisterObservers(context =>
        {
            foreach (var duration in context.Durations)
            {
                // The foreach variable is fresh per iteration, so each registered callback reports
                // the name of its own probe.
                duration.Register((ref DurationEvent e) =>
                {
                    serviceBusMetricProducer.RecordDuration(duration.Name, e.Duration);
                });
            }

            foreach (var signal in context.Signals)
            {
                signal.Register((ref SignalEvent e) =>
                {
                    serviceBusMetricProducer.RecordSignal(signal.Name);
                });
            }
        });
    }

    public static void ConfigureSerialization(this EndpointConfiguration endpointConfiguration, JsonSerializerSettings jsonSerializerSettings)
    {
        endpointConfiguration.UseSerialization<NewtonsoftSerializer>().Settings(jsonSerializerSettings);
    }

    /// <summary>
    /// Limits scanning to assemblies already loaded from the application directory, minus excluded
    /// files. It also excludes handler types bound to other endpoints, so each endpoint only picks
    /// up its own handlers.
    /// </summary>
    public static void ConfigureAssemblyScanner(this EndpointConfiguration endpointConfiguration, IEnumerable<string> additionalAssembliesToExcludeForEndpoint, bool excludeIntegrationTestAssemblies)
    {
        var scanner = endpointConfiguration.AssemblyScanner();
        // Union drops duplicates when the caller repeats a built-in exclusion.
        scanner.ExcludeAssemblies(AssembliesToExcludeForEndpoint.Union(additionalAssembliesToExcludeForEndpoint).ToArray());
        ExcludeBadXunitAssembly(scanner);
        ExcludeOctopusTestsAssembly(scanner, excludeIntegrationTestAssemblies);
        scanner.ScanFileSystemAssemblies = false;
        scanner.ScanAssembliesInNestedDirectories = false;

        // Exclude handlers that belong to other endpoints
        var thisEndpointName = endpointConfiguration.GetSettings().EndpointName();
        // Every concrete handler in OctopusTypes must carry an EndpointAttribute. For a type
        // without one, GetCustomAttribute returns null and reading EndpointName throws.
        var nsbMessages = Core.Infrastructure.AssemblyScanning.AppDomainScanner.OctopusTypes
            .Where(IsNServiceBusHandler)
            .Where(t => t.GetCustomAttribute<EndpointAttribute>().EndpointName != thisEndpointName)
            .ToArray();

        // Matches concrete classes that implement IHandleMessages<T> for any T.
        bool IsNServiceBusHandler(Type type) => type is { IsClass: true, IsAbstract: false, IsInterface: false } && type.IsAssignableToOpenGeneric(typeof(IHandleMessages<>));
        scanner.ExcludeTypes(nsbMessages);
    }

    static void ExcludeBadXunitAssembly(AssemblyScannerConfiguration scanner)
    {
        scanner.ExcludeAssemblies("xunit.runner.utility.netcoreapp10.dll", "xunit.v3.runner.utility.netcore.dll");
    }

    /// <summary>
    /// Test assemblies are always excluded; Octopus.IntegrationTests.dll is excluded only when the
    /// flag is true.
    /// </summary>
    static void ExcludeOctopusTestsAssembly(AssemblyScannerConfiguration scanner, bool excludeIntegrationTestAssembly)
    {
        var assembliesToExclude = new List<string>
        {
            "Octopus.Core.IntegrationTests.dll",
            "Octopus.Tests.dll",
            "Octopus.IntegrationTests.Builders.dll"
        };

        if (excludeIntegrationTestAssembly)
            assembliesToExclude.Add("Octopus.IntegrationTests.dll");

        scanner.ScanAssembliesInNestedDirectories = false;
        scanner.ScanFileSystemAssemblies = false;
        scanner.ExcludeAssemblies(assembliesToExclude.ToArray());
    }

    public static void ConfigureDataBus(this EndpointConfiguration endpointConfiguration, JsonSerializerSettings jsonSerializerSettings)
    {
        // Properties marked for the data bus are stored through OctopusDataBus, resolved from the
        // endpoint's service provider, and serialized with the same JSON settings as messages.
        endpointConfiguration.UseClaimCheck(
            sp => sp.GetRequiredService<OctopusDataBus>(),
            new DataBus.NewtonSoftDataBusJsonSerializer(jsonSerializerSettings)
        );

        // Conventions - need to define which props on which NSB Messages should be stored in the data bus
        endpointConfiguration.Conventions().DefiningClaimCheckPropertiesAs(propertyInfo =>
            propertyInfo.GetCustomAttributes(typeof(DataBusPropertyAttribute), false).Any());
    }

    /// <summary>
    /// Saga persistence uses the same schema as the transport. It creates a new SqlConnection per
    /// use through the builder, and serializes saga data with the supplied JSON settings.
    /// </summary>
    public static void ConfigurePersistence(this EndpointConfiguration endpointConfiguration, string connectionString, JsonSerializerSettings serializerSettings)
    {
        var persistence = endpointConfiguration.UsePersistence<SqlPersistence>();
        persistence.SqlDialect<NServiceBus.SqlDialect.MsSqlServer>().Schema(DefaultSchema);
        persistence.ConnectionBuilder(connectionBuilder: () => new SqlConnection(connectionString));

        var sagaSettings = persistence.SagaSettings();
        sagaSettings.JsonSettings(serializerSettings);
    }

    public static void ConfigureMessageConcurrency(this EndpointConfiguration endpointConfiguration, ILogger logger)
    {
        var endpointName = endpointConfiguration.GetSettings().EndpointName();
        // An explicit concurrency from the environment wins; otherwise the value is derived from
        // processor count times the endpoint's multiplier.
        var concurrency = GetMessageProcessingConcurrencyFromEnvVar(logger, endpointName)
                          ?? GetConcurrencyFromCoreCount(logger, endpointName);

        endpointConfiguration.LimitMessageProcessingConcurrencyTo(concurrency);
    }

    /// <summary>
    /// Returns null when the variable is unset, blank, not an integer, or zero or less, which makes
    /// the caller fall back to the core-count calculation. For example, "0" or "abc" logs a warning
    /// and yields null.
    /// </summary>
    private static int? GetMessageProcessingConcurrencyFromEnvVar(ILogger logger, string endpointName)
    {
        var envVarName = $"OCTOPUS__NServiceBus__{endpointName}__MessageProcessingConcurrency";
        var concurrencyEnvVar = Environment.GetEnvironmentVariable(envVarName);

        if (string.IsNullOrWhiteSpace(concurrencyEnvVar))
        {
            return null;
        }

        if (int.TryParse(concurrencyEnvVar, out var parsedConcurrency) && parsedConcurrency > 0)
        {
            logger.Information("Setting {Endpoint} message processing concurrency to {Concurrency} since environment variable {EnvVarName} is set", endpointName, parsedConcurrency, envVarName);
            return parsedConcurrency;
        }

        logger.Warning("Message Processing Concurrency for {Endpoint} will not be set from environment variable {EnvVarName} at it is not a valid non-zero positive integer: {EnvVarValue}", endpointName, envVarName, concurrencyEnvVar);
        return null;
    }

    private static int GetConcurrencyFromCoreCount(ILogger logger, string endpointName)
    {
        var coreCountMultiplier = GetCoreCountMultiplier(logger, endpointName);
        // Math.Round rounds midpoints to even, and the result is clamped to at least 1. For
        // example, 0.5 × 3 cores = 1.5 gives 2, 0.5 × 5 = 2.5 gives 2, and 0.1 × 4 = 0.4 rounds to
        // 0 and becomes 1.
        var concurrency = Math.Max(1, (int)Math.Round(coreCountMultiplier * Environment.ProcessorCount));

        logger.Information("Setting {Endpoint} message processing concurrency to {Concurrency} since CPU count is {CPUCount} with a multiplier of {CoreCountMultiplier}",
            endpointName, concurrency, Environment.ProcessorCount, coreCountMultiplier);
        return concurrency;
    }

    /// <summary>
    /// A valid environment value may be fractional. An unset, blank, unparsable or non-positive
    /// value yields the per-endpoint default from DefaultCoreCountMultiplier.
    /// </summary>
    private static double GetCoreCountMultiplier(ILogger logger, string endpointName)
    {
        var envVarName = $"OCTOPUS__NServiceBus__{endpointName}__MessageProcessingConcurrencyCoreCountMultiplier";
        var multiplierEnvVar = Environment.GetEnvironmentVariable(envVarName);

        if (string.IsNullOrWhiteSpace(multiplierEnvVar))
        {
            return DefaultCoreCountMultiplier(endpointName);
        }

        // double.TryParse uses the current culture's number format, so the decimal separator
        // depends on the process culture.
        if (double.TryParse(multiplierEnvVar, out var parsedMultiplier) && parsedMultiplier > 0)
        {
            logger.Information("Using Message Processing Concurrency Core Count Multiplier of {Multiplier} for {Endpoint}  since {EnvVarName} is set", parsedMultiplier, endpointName, envVarName);
            return parsedMultiplier;
        }

        logger.Warning("Message Processing Concurrency core count multiplier for {Endpoint} will be set to 1 as environment variable {EnvVarName} is not a valid non-zero positive integer: {EnvVarValue}", endpointName, envVarName, multiplierEnvVar);
        return DefaultCoreCountMultiplier(endpointName);
    }

    // Opens a new SqlConnection with retries, disposing the connection if opening fails.
    static async Task<SqlConnection> OpenSqlConnection(string connectionString, ILogger logger, CancellationToken token)
    {
        // The connection is created outside the try so the catch block can dispose it.
        var connection = new SqlConnection(connectionString);
        try
        {
            await connection.OpenWithRetryAsync(logger, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failure while disposing is logged rather than thrown, so the original open failure
            // is the exception that propagates.
            try
            {
                connection.Dispose();
            }
            catch (Exception disposeEx)
            {
                logger.Warning(disposeEx, "Failed to dispose connection");
            }

            // A bare rethrow keeps the original stack trace of the open failure.
            throw;
        }

        // On success the open connection is handed to the transport, which owns it from then on.
        return connection;
    }

    static void ConfigureQueuePeeker(EndpointConfiguration endpointConfiguration, SqlServerTransport sqlTransport, ILogger logger)
    {
        // Configure the delay between checks for messages on an endpoint's input queue, and the peek batch size.
        var endpointName = endpointConfiguration.GetSettings().EndpointName();
        ConfigurePeekDelay(sqlTransport, logger, endpointName);
        ConfigureBatchSize(sqlTransport, logger, endpointName);
    }

    /// <summary>
    /// An override must be an integer of at least 100. Anything else logs a warning and falls
    /// through to the 100ms default, so "50" gives 100ms.
    /// </summary>
    static void ConfigurePeekDelay(SqlServerTransport sqlTransport, ILogger logger, string endpointName)
    {
        var varName = $"OCTOPUS__NServiceBus__{endpointName}__QueuePeekerDelayMS";
        var value = Environment.GetEnvironmentVariable(varName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (int.TryParse(value, out var parsedDelay) && parsedDelay >= 100)
            {
                logger.Information("Setting {Endpoint} queue peeker delay to {DelayMS}ms", endpointName, parsedDelay);
                sqlTransport.QueuePeeker.Delay = TimeSpan.FromMilliseconds(parsedDelay);
                return;
            }

            logger.Warning("Supplied peek delay {EnvVarName}={DelayMS} is invalid.  Ensure it is a valid integer >= 100", varName, value);
        }

        // The default is also set explicitly after an invalid override.
        sqlTransport.QueuePeeker.Delay = TimeSpan.FromMilliseconds(DefaultQueuePeekerDelayMs);
        logger.Information("Using default queue peeker delay of {DelayMS}ms for {Endpoint}", DefaultQueuePeekerDelayMs, endpointName);
    }

    /// <summary>
    /// Unlike the peek delay, no default is written here; when the variable is unset or invalid,
    /// the transport keeps its own MaxRecordsToPeek.
    /// </summary>
    static void ConfigureBatchSize(SqlServerTransport sqlTransport, ILogger logger, string endpointName)
    {
        var varName = $"OCTOPUS__NServiceBus__{endpointName}__QueuePeekerBatchSize";
        var value = Environment.GetEnvironmentVariable(varName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (int.TryParse(value, out var parsedBatchSize) && parsedBatchSize > 0)
            {
                logger.Information("Setting {Endpoint} queue peeker batch size to {BatchSize}", endpointName, parsedBatchSize);
                sqlTransport.QueuePeeker.MaxRecordsToPeek = parsedBatchSize;
                return;
            }

            logger.Warning("Using default queue peeker batch size for {Endpoint} because the environment variable {EnvVarName} is not a valid batch size (must be > 0): {EnvVarValue}", endpointName, varName, value);
        }
    }

    /// <summary>
    /// Adapts a service-provider factory to RegisterStep by converting the pipeline's builder into
    /// an IServiceProvider.
    /// </summary>
    private class DefaultRegisterStep(Type behavior, string stepId, string description, Func<IServiceProvider, IBehavior> factoryMethod)
        : RegisterStep(stepId, behavior, description, builder => factoryMethod(builder.ToServiceProvider()));

    /// <summary>
    /// Registers one behavior instance whose factory always returns that same object, so it is
    /// shared by every pipeline invocation. The step id is the undecorated behavior's type name
    /// even when hooks wrap it.
    /// </summary>
    public static void Register<TContext>(this PipelineSettings settings, IBehavior<TContext, TContext> behavior, string description, EndpointBehaviorHooks? hooks)
        where TContext : IBehaviorContext
    {
        var behaviorType = behavior.GetType();

        if (hooks != null)
        {
            var decoratedBehavior = hooks.Decorate(behavior);
            // When hooks are given, the registered step type is the decorator's type, while the id
            // stays the original behavior's name.
            settings.Register(new DefaultRegisterStep(decoratedBehavior.GetType(), behaviorType.Name, description, _ => decoratedBehavior));
        }
        else
        {
            settings.Register(new DefaultRegisterStep(behaviorType, behaviorType.Name, description, _ => behavior));
        }
    }

    public static void DisableRetries(this EndpointConfiguration endpointConfiguration)
    {
        // With zero immediate and zero delayed retries, a failing message goes straight to the
        // error queue on its first failure.
        endpointConfiguration.Recoverability()
            .Immediate(immediate => immediate.NumberOfRetries(0))
            .Delayed(delayed => delayed.NumberOfRetries(0));
    }

    public static void ConfigureErrorCallback(this EndpointConfiguration endpointConfiguration, Func<FailedMessage, CancellationToken, Task> callback)
    {
        // The callback runs each time a message is moved to the error queue.
        endpointConfiguration.Recoverability()
            .Failed(failed =>
            {
                failed.OnMessageSentToErrorQueue(callback);
            });
    }

    public static void ConfigureEndpointSpecificErrorQueue(this EndpointConfiguration endpointConfiguration)
    {
        var endpointName = endpointConfiguration.GetSettings().EndpointName();
        // For example, an endpoint named "CoreEndpoint" sends failures to "CoreEndpoint_Error".
        var errorQueueName = $"{endpointName}_Error";
        endpointConfiguration.SendFailedMessagesTo(errorQueueName);
    }
}
