/*
 * Removes the "stdout" target from every NLog logging rule. It then assigns the configuration back
 * to LogManager so that NLog reapplies it to existing loggers.
 */
using NLog.Config;
using Octopus.Shared.Util;

namespace Octopus.Core.Startup;

static class LoggingConsoleConfiguration
{
    public static void DisableConsoleLogging()
    {
        var configuration = NLog.LogManager.Configuration;

        var targetToRemove = configuration.FindTargetByName("stdout");

        foreach (var rule in configuration.LoggingRules)
        {
            rule.Targets.Remove(targetToRemove);
        }

        NLog.LogManager.Configuration = configuration;
    }
}
