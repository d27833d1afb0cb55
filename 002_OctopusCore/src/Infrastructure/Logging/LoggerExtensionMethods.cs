/*
 * Serilog ILogger extensions that add context properties and return the enriched logger, so each
 * call's result must be kept and chained. Several helpers add a property only when its value is
 * present, which leaves it absent rather than null. The pipeline-selector method builds on the
 * message-key and server-task helpers and adds outcome properties on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.ServerTasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.FeatureToggles;
using Serilog;

namespace Octopus.Core.Infrastructure.Logging;

/// <summary>
/// Usage: logger.ForContext(specificToSomethingContext, someData) where specificToSomethingContext is a specific log context for it's argument.
/// These method(s) standardise log key extensions for easier management and usability.
///
/// Extension naming convention is e.g.
/// .ForFeatureToggleContext      = takes a FeatureToggleObject (and enriches to the log context) and returns the same logger.
/// .WithTheAbilityToEnableMonitoringFor = is context needed if argument not obvious
/// </summary>
public static class LoggerExtensionMethods
{
    public static ILogger ForFeatureToggleContext(this ILogger logger, InstanceFeatureToggle featureToggle)
    {
        // The property name is the toggle's runtime type name, and the value is its enabled flag.
        return logger.ForContext(featureToggle.GetType().Name, featureToggle.IsEnabled);
    }

    public static ILogger WithTheAbilityToEnableMonitoringFor(this ILogger logger, LogMessageKey messageKey)
    {
        return logger.ForContext(LogMessageKeys.MessageKeyPropertyName, messageKey);
    }
    
    public static void LogRetry(this ILogger logger, Exception ex, int retryCount)
    {
        // Logged at Warning level with the exception attached.
        logger.Warning(ex, "Attempt failed. Trying again. Retry attempt {RetryCount}", retryCount);
    }

    // Pipeline execution log entries
    public static ILogger ForExecutionsPipelineSelectorOutcome(
        this ILogger logger,
        ServerTask serverTask,
        bool? isCompatible,
        ExecutionPipeline? actualPipelineUsed = null)
    {
        // Enrich with the standard server task details, and log message key
        logger = EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(
            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorOutcome),
            serverTask);

        // Maps the tri-state result to text: null becomes "not checked".
        var compatibilityOutcome = isCompatible switch
        {
            true => "compatible",
            false => "incompatible",
            null => "not checked", // no rules triggered, or no rule configured to handle the combo of strategy and target type
        };

        logger = logger.ForContext("CompatibilityDetectorOutcome", compatibilityOutcome);

        // For V2Resilient this property gets "V2Resilient" while ActualExecutionPipelineUsed below
        // gets "ExecutionsV2Resilient". Null, or any other value, gives "Undetected" in both.
        var actualPipelineToBeUsedOutcome = actualPipelineUsed switch
        {
            ExecutionPipeline.V1 => ExecutionPipeline.V1.ToString(),
            ExecutionPipeline.V2Resilient => ExecutionPipeline.V2Resilient.ToString(),
            _ => "Undetected"
        };

        logger = logger.ForContext("ActualExecutionPipelineToBeUsed", actualPipelineToBeUsedOutcome);

        var actualPipelineUsedOutcome = actualPipelineUsed switch
        {
            ExecutionPipeline.V1 => "ExecutionsV1",
            ExecutionPipeline.V2Resilient => "ExecutionsV2Resilient",
            _ => "Undetected"
        };

        return logger.ForContext("ActualExecutionPipelineUsed", actualPipelineUsedOutcome);
    }

    /// <summary>
    /// Map lets each optional health property be added inside the chain only when it has a value.
    /// LastHealthCheck is converted to a UTC DateTime, and ForContext&lt;TContext&gt; sets the
    /// source context to that type.
    /// </summary>
    public static ILogger ForExecutionsMachine<TContext>(this ILogger logger, ExecutionsMachine machine) =>
        logger
            .ForContext("MachineId", machine.Id)
            .ForContext("DeploymentTargetType", machine.Endpoint.DeploymentTargetType.DisplayName)
            .ForContext("MachineType", machine.GetType().Name)
            .Map(l => machine.HealthStatus.HasValue
                ? l.ForContext("LatestHealthCheckStatus", machine.HealthStatus)
                : l)
            .Map(l => machine.HealthLastChecked.HasValue
                ? l.ForContext("LastHealthCheck", (DateTime?)machine.HealthLastChecked.Value.UtcDateTime)
                : l)
            .ForContext<TContext>();

    /// <summary>
    /// Id and Name are always added. Each of the others is added only when it is non-null.
    /// </summary>
    public static ILogger EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(
        this ILogger logger, ServerTask serverTask)
    {
        logger = logger
            .ForContext("ServerTask", serverTask.Id)
            .ForContext("ServerTaskName", serverTask.Name);

        if (serverTask.ProjectId != null)
        {
            logger = logger.ForContext("Project", serverTask.ProjectId);
        }

        if (serverTask.SpaceId != null)
        {
            logger = logger.ForContext("Space", serverTask.SpaceId);
        }

        if (serverTask.ExecutionPipeline != null)
        {
            logger = logger.ForContext("ExecutionPipeline", serverTask.ExecutionPipeline.Value);
        }

        if (serverTask.CompletedTime != null)
        {
            // Logged as a UTC DateTime rather than as an offset value.
            logger = logger.ForContext("CompletedTime", serverTask.CompletedTime.Value.UtcDateTime);
        }

        return logger;
    }

    // Generic logger helper methods
    public static ILogger ForContextIfNotNull(this ILogger logger, string propertyName, object? value)
    {
        // A null value leaves the logger unchanged.
        return value == null ? logger : logger.ForContext(propertyName, value);
    }

    public static ILogger ForContextIfNotEmpty<T>(this ILogger logger, string propertyName, IEnumerable<T>? values)
    {
        // A null or empty sequence adds nothing.
        return values is not null && values.Any()
            ? logger.ForContext(propertyName, values)
            : logger;
    }
    
    public static ILogger ForContextFromDictionary(this ILogger logger, IDictionary<string, object?>? dictionary)
    {
        // A null dictionary returns the logger unchanged.
        if (dictionary is null)
        {
            return logger;
        }
        
        foreach (var kvp in dictionary)
        {
            // Entries with null values are skipped through ForContextIfNotNull, and each non-null
            // entry becomes one property.
            logger = logger.ForContextIfNotNull(kvp.Key, kvp.Value);
        }

        return logger;
    }
    
    public static ILogger ForContextFromDictionaryWithNullableValues(this ILogger logger, IDictionary<string, object?>? dictionary)
    {
        if (dictionary is null)
        {
            return logger;
        }
        
        foreach (var kvp in dictionary)
        {
            // Null values are skipped here as well, through ForContextIfNotNull.
            logger = logger.ForContextIfNotNull(kvp.Key, kvp.Value);
        }

        return logger;
    }
}
