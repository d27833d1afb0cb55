// Stand-in for the Serilog.Settings.AppSettings package (outside code that no registry here serves): written from this program's calls.
// It reads the <appSettings> of the program's .config file, but only the minimum level
// ("serilog:minimum-level") and fixed properties ("serilog:enrich:with-property:NAME"); sinks
// named there ("serilog:write-to:...") are not loaded, and Serilog's self-log says so.
using System.Configuration;
using Serilog.Configuration;
using Serilog.Debugging;
using Serilog.Events;

namespace Serilog;

public static class AppSettingsLoggerConfigurationExtensions
{
    const string DefaultPrefix = "serilog";

    public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration, string? settingPrefix = null, string? filePath = null)
    {
        // A settingPrefix given here replaces "serilog", so "myapp" reads keys such as
        // "myapp:minimum-level"; the public package instead puts the prefix in front, so "myapp"
        // reads "myapp:serilog:minimum-level".
        return settingConfiguration.Settings(new AppSettingsSettings(settingPrefix ?? DefaultPrefix, filePath));
    }

    sealed class AppSettingsSettings : ILoggerSettings
    {
        readonly string prefix;
        readonly string? filePath;

        public AppSettingsSettings(string prefix, string? filePath)
        {
            this.prefix = prefix + ":";
            this.filePath = filePath;
        }

        public void Configure(LoggerConfiguration loggerConfiguration)
        {
            foreach (var (key, value) in ReadSettings())
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                var name = key[prefix.Length..];
                if (name == "minimum-level")
                {
                    if (Enum.TryParse(value, true, out LogEventLevel level))
                        loggerConfiguration.MinimumLevel.Is(level);
                    else
                        SelfLog.WriteLine("The app setting {0} is not a log event level: {1}", key, value);
                }
                else if (name.StartsWith("enrich:with-property:", StringComparison.Ordinal))
                {
                    loggerConfiguration.Enrich.WithProperty(name["enrich:with-property:".Length..], value);
                }
                else
                {
                    SelfLog.WriteLine("The app setting {0} is not applied by this build's app-settings reader.", key);
                }
            }
        }

        IEnumerable<(string Key, string Value)> ReadSettings()
        {
            if (filePath == null)
            {
                var appSettings = ConfigurationManager.AppSettings;
                foreach (var key in appSettings.AllKeys)
                {
                    if (key != null)
                        yield return (key, appSettings[key] ?? string.Empty);
                }
                yield break;
            }

            var file = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = filePath }, ConfigurationUserLevel.None);
            foreach (KeyValueConfigurationElement setting in file.AppSettings.Settings)
                yield return (setting.Key, setting.Value ?? string.Empty);
        }
    }
}
