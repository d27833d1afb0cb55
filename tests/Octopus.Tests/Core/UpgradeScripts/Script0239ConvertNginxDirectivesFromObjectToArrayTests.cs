/*
 * Runs the nginx directives upgrade on one deployment process held in memory and checks the JSON
 * it would write back. The subclass replaces the fetch with a single record and captures the
 * update instead of writing it, so no database is needed. Each location's directives object must
 * become an array of one-entry objects, and a location without directives must be left alone.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0239ConvertNginxDirectivesFromObjectToArrayTests
{
    sealed class InMemoryScript(string json) : Script0239ConvertNginxDirectivesFromObjectToArray
    {
        public string? Written { get; private set; }

        protected override IEnumerable<DataRecord> FetchDeploymentProcessesWithNginxSteps(IDbCommandExecutor commandExecutor)
            => new[] { new DataRecord("DeploymentProcess-1", json) };

        protected override void UpdateJson(IDbCommandExecutor commandExecutor, string table, string id, string json) => Written = json;
    }

    [Fact]
    public void Location_without_directives_is_left_as_it_is_while_the_others_are_converted()
    {
        // Location /a has no directives. Location /b holds its directives as a JSON object string
        // with two keys.
        var locations = new JArray(new JObject { ["path"] = "/a" }, new JObject { ["path"] = "/b", ["directives"] = "{\"x\":\"1\",\"y\":\"2\"}" });
        // The locations are stored as a JSON string inside the action properties, not as a nested
        // array.
        var action = new JObject { ["ActionType"] = "Octopus.Nginx", ["Properties"] = new JObject { ["Octopus.Action.Nginx.Server.Locations"] = locations.ToString() } };
        var script = new InMemoryScript(new JObject { ["Steps"] = new JArray(new JObject { ["Actions"] = new JArray(action) }) }.ToString());

        script.Execute(Substitute.For<IDbCommandExecutor>(), Substitute.For<IUpgradeLog>());

        var written = JObject.Parse(script.Written!)["Steps"]![0]!["Actions"]![0]!["Properties"]!["Octopus.Action.Nginx.Server.Locations"]!;
        var upgraded = JArray.Parse((string)written!);
        Assert.Null(upgraded[0]["directives"]);
        // Each key of the directives object becomes its own one-entry object in the array, in the
        // order x then y.
        Assert.Equal("[{\"x\":\"1\"},{\"y\":\"2\"}]", (string)upgraded[1]["directives"]!);
    }
}
