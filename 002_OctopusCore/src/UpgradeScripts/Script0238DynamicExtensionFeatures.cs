/*
 * Logs a message and then inserts one Configuration row with id dynamic-extensions-features and an
 * empty JSON object as its body. Nothing is read first, so whether the row already exists is never
 * checked.
 */
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0238DynamicExtensionFeatures : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Creating default dynamic extensions features");

        // enable dynamic extensions feature
        commandExecutor.ExecuteNonQuery("INSERT INTO dbo.Configuration (Id, JSON) VALUES (@id, '{}')", new Dictionary<string, object>()
        {
            ["id"] = "dynamic-extensions-features"
        });
    }
}
