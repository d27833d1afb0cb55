using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts;

/// <summary>
/// Turns the built-in worker off only for hosted-cloud licences that also have a dynamic worker
/// pool row.
/// </summary>
public class Script0238EnsureOctopusCloudCustomersHaveBuiltInWorkerDisabled : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        var licenseJson = commandExecutor.ExecuteScalar<string>("SELECT JSON FROM [dbo].[Configuration] WHERE ID = 'license'");
        var featuresJson = commandExecutor.ExecuteScalar<string>("SELECT JSON FROM [dbo].[Configuration] WHERE ID = 'features'");
        if (string.IsNullOrEmpty(licenseJson) || string.IsNullOrEmpty(featuresJson))
            return; // on a cold install everything can be null/empty and there is nothing to do

        // if the builtin worker is explicitly DISABLED already - there is nothing to do
        if (Regex.IsMatch(featuresJson, @"""IsBuiltInWorkerEnabled"":\s*false"))
            return;

        // otherwise we will need to check if Cloud is enabled and apply a MODIFIED features config as appropriate
        if(!LicenseKey.TryParse(JObject.Parse(licenseJson).GetValue("LicenseText")!.Value<string>(), out var license, out _, []))
            return;

        // Self-hosted licences keep the built-in worker as configured.
        if (license.Hosting != LicenseKey.HostEnvironment.OctopusCloud)
            return;

        var hasDynamicWorker = false;
        // The callback only fires when a row exists, so the flag records presence, not content.
        commandExecutor.ExecuteReader("SELECT JSON FROM [dbo].[Configuration] WHERE [ID]= 'dynamicworkerpool'", record => hasDynamicWorker = true);
        if (!hasDynamicWorker)
            return;

        // A text replace keeps the rest of the JSON untouched; if the flag is absent, nothing
        // changes but the row is still rewritten.
        featuresJson = Regex.Replace(featuresJson, @"""IsBuiltInWorkerEnabled"":\s*true", @"""IsBuiltInWorkerEnabled"":false");
        commandExecutor.ExecuteNonQuery("UPDATE [dbo].[Configuration] SET JSON=@JSON WHERE Id='features';", new Dictionary<string, object>() { { "JSON", featuresJson } });
    }
}
