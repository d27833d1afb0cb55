using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts;

/// <summary>
/// Inserts two configuration rows; a plain INSERT fails if either Id already exists, so this runs
/// once per database.
/// </summary>
public class Script0237DynamicExtensions : DbCommandExecutorUpgradeScript
{
    private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Creating default dynamic extensions configuration");

        // enable feature check to enable dynamic extensions in the future
        commandExecutor.ExecuteNonQuery("INSERT INTO dbo.Configuration (Id, JSON) VALUES (@id, @json)", new Dictionary<string, object>()
        {
            // since we are not using ConfigurationValues, we need to write the whole property explicitly
            ["id"] = "dynamic-extensions-checks",
            ["json"] = "{\"IsEnabled\": true}"
        });

        // enable scripts configuration for future dynamic extensions
        commandExecutor.ExecuteNonQuery("INSERT INTO dbo.Configuration (Id, JSON) VALUES (@id, '{}')", new Dictionary<string, object>()
        {
            ["id"] = "dynamic-extensions-scripts"
        });
    }
}
