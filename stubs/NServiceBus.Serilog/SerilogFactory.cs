// Stand-in for the NServiceBus.Serilog package (outside code that no registry here serves): written from this program's calls.
using NServiceBus.Logging;

namespace NServiceBus.Serilog;

/// <summary>
/// Chosen with <c>LogManager.Use&lt;SerilogFactory&gt;()</c>; every NServiceBus logger then writes
/// through the Serilog logger given to <see cref="WithLogger"/> (the global Serilog logger when none
/// was given), with the NServiceBus logger's name as its SourceContext.
/// </summary>
public class SerilogFactory : LoggingFactoryDefinition
{
    global::Serilog.ILogger? logger;

    public void WithLogger(global::Serilog.ILogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override ILoggerFactory GetLoggingFactory() => new SerilogLoggerFactory(logger);

    sealed class SerilogLoggerFactory : ILoggerFactory
    {
        readonly global::Serilog.ILogger? logger;

        public SerilogLoggerFactory(global::Serilog.ILogger? logger)
        {
            this.logger = logger;
        }

        public ILog GetLogger(Type type) => GetLogger(type.FullName ?? type.Name);

        public ILog GetLogger(string name)
        {
            var baseLogger = logger ?? global::Serilog.Log.Logger;
            return new SerilogLog(baseLogger.ForContext(global::Serilog.Core.Constants.SourceContextPropertyName, name));
        }
    }

    sealed class SerilogLog : ILog
    {
        readonly global::Serilog.ILogger logger;

        public SerilogLog(global::Serilog.ILogger logger)
        {
            this.logger = logger;
        }

        public bool IsDebugEnabled => logger.IsEnabled(global::Serilog.Events.LogEventLevel.Debug);
        public bool IsInfoEnabled => logger.IsEnabled(global::Serilog.Events.LogEventLevel.Information);
        public bool IsWarnEnabled => logger.IsEnabled(global::Serilog.Events.LogEventLevel.Warning);
        public bool IsErrorEnabled => logger.IsEnabled(global::Serilog.Events.LogEventLevel.Error);
        public bool IsFatalEnabled => logger.IsEnabled(global::Serilog.Events.LogEventLevel.Fatal);

        // NServiceBus messages are already formatted text (or String.Format templates), not Serilog
        // message templates: they are written as one property so braces in them are kept as they are.
        const string Template = "{Message:l}";

        public void Debug(string message) => logger.Debug(Template, message);
        public void Debug(string message, Exception exception) => logger.Debug(exception, Template, message);
        public void DebugFormat(string format, params object[] args) => logger.Debug(Template, string.Format(format, args));

        public void Info(string message) => logger.Information(Template, message);
        public void Info(string message, Exception exception) => logger.Information(exception, Template, message);
        public void InfoFormat(string format, params object[] args) => logger.Information(Template, string.Format(format, args));

        public void Warn(string message) => logger.Warning(Template, message);
        public void Warn(string message, Exception exception) => logger.Warning(exception, Template, message);
        public void WarnFormat(string format, params object[] args) => logger.Warning(Template, string.Format(format, args));

        public void Error(string message) => logger.Error(Template, message);
        public void Error(string message, Exception exception) => logger.Error(exception, Template, message);
        public void ErrorFormat(string format, params object[] args) => logger.Error(Template, string.Format(format, args));

        public void Fatal(string message) => logger.Fatal(Template, message);
        public void Fatal(string message, Exception exception) => logger.Fatal(exception, Template, message);
        public void FatalFormat(string format, params object[] args) => logger.Fatal(Template, string.Format(format, args));
    }
}
