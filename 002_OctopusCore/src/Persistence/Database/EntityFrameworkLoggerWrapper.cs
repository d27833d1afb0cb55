using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Octopus.Core.Persistence.Database
{
    /// <summary>
    /// Wraps the EF Core logger so that command-executed events are logged at a level chosen by
    /// their elapsed time, and error entries that carry an exception are dropped.
    /// </summary>
    public sealed class EntityFrameworkLoggerWrapper : ILogger
    {
        // Elapsed time at which to switch from the slow (Debug / remains logged)
        // to the warning (Info / remains logged) thresholds.
        const int InfoThresholdMilliseconds = 300;

        readonly ILogger logger;

        public EntityFrameworkLoggerWrapper(ILogger logger)
        {
            this.logger = logger;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return logger.BeginScope(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logger.IsEnabled(logLevel);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // We're not going to log errors from Ef Core at an error level by default
            // because it has shown to be useless to us and a distraction generally.
            if (eventId == RelationalEventId.CommandExecuted
                && state is IReadOnlyList<KeyValuePair<string, object>> parts
                && parts.FirstOrDefault(p => p.Key == "elapsed").Value is string elapsedValue
                && int.TryParse(elapsedValue, out int elapsed))
            {
                // A command taking 300 ms or more is raised to Information; for example 120 ms
                // logs at Debug and 450 ms at Information. This overrides whatever level EF Core
                // chose, including a warning.
                logLevel = elapsed >= InfoThresholdMilliseconds
                    ? LogLevel.Information
                    : LogLevel.Debug;
            }

            // Runs after the re-levelling, so only errors that arrive with an exception object are
            // suppressed; an error without an exception still reaches the inner logger.
            if (logLevel == LogLevel.Error && exception != null)
                return;

            logger.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
