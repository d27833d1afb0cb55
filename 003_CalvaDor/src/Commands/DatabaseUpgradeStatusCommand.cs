/*
 * Reports whether the database schema needs an upgrade, without changing anything. Start picks a
 * connection string, preferring --connectionString over the configured one, and validates it. It
 * then builds an upgrade coordinator from that string and writes one line, such as 'Database
 * upgrade required: True', to the command console. Unlike the database command, a command-line
 * string here is used only for this run and is not saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.RelationalStorage;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Upgraders;
using Serilog;

namespace CalvaDor.Commands;

public class DatabaseUpgradeStatusCommand : AbstractStandardCommand
{
    readonly Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies;
    readonly Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider;
    string? connectionStringFromCommandLine;

    public DatabaseUpgradeStatusCommand(IApplicationInstanceSelector selector, Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies, Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider, ILogFileOnlyLogger logFileOnlyLogger, ILogger logger) : base(selector, logger, logFileOnlyLogger)
    {
        this.upgradeScriptDependencies = upgradeScriptDependencies;
        this.sqlConnectionStringProvider = sqlConnectionStringProvider;
        Options.Add("connectionString=",
            "Sets the database connection string to use.",
            v => connectionStringFromCommandLine = v,
            getDefaultValue: true);
    }

    /// <summary>
    /// Console logging is turned off for this command; the result is written straight to
    /// commandRuntime.Console.
    /// </summary>
    public override bool SuppressConsoleLogging => true;

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        string? connectionStringToUse;
        if (connectionStringFromCommandLine != null)
        {
            // If the user specifies connection string on the command line, use it
            AssertConnectionString(connectionStringFromCommandLine);
            Logger.Information("Setting database connection string to: {ConnectionString}", connectionStringFromCommandLine.ToMaskedConnectionString());
            connectionStringToUse = connectionStringFromCommandLine;
        }
        else if (!string.IsNullOrWhiteSpace(sqlConnectionStringProvider.Value.GetConnectionString()))
        {
            // If the user doesn't specify connection string on the command line, then fall back to what's configured
            AssertConnectionString(sqlConnectionStringProvider.Value.GetConnectionString()); // Sanity check to make sure the connection string configured is valid
            Logger.Information("Using database connection string from configuration file: {ConnectionString}", sqlConnectionStringProvider.Value.GetConnectionString().ToMaskedConnectionString());
            connectionStringToUse = sqlConnectionStringProvider.Value.GetConnectionString();
        }
        else
        {
            // With no string from either source, the command stops before any connection is
            // attempted.
            throw new ControlledFailureException("Please set the database connection string using 'CalvaDor.exe database-upgrade-status --connectionString' or in the configuration file.");
        }

        // using var disposes the coordinator when Start returns, including when IsUpgradeRequired
        // throws.
        using var upgradeCoordinator = DatabaseUpgradeCoordinatorFactory.BuildDefault(connectionStringToUse, upgradeScriptDependencies.Value);
        var upgradeNeeded = upgradeCoordinator.IsUpgradeRequired();
        commandRuntime.Console.WriteLine($"Database upgrade required: {upgradeNeeded}");
    }

    /// <summary>
    /// Rejects a blank string, then a string that SqlServerManager reports as invalid, along with
    /// the reason it gives. Both cases throw ControlledFailureException.
    /// </summary>
    internal static void AssertConnectionString(string? sqlConnectionString)
    {
        if (string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            throw new ControlledFailureException("There is no database connection string configured for this CalvaDor instance. Use the 'CalvaDor.exe database --connectionString' command to configure your connection string.");
        }

        if (!SqlServerManager.IsValidConnectionString(sqlConnectionString, out var reason))
        {
            throw new ControlledFailureException("The provided connection string is not valid: " + reason + ". Use the 'CalvaDor.exe database --connectionString' command to configure your connection string.");
        }
    }
}
