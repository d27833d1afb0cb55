/*
 * Runs the step package inputs migrator with a real Jint engine on a migration script that calls
 * console.log. The script must still run, and its returned inputs must be used. The substituted
 * store resolves major version 1 of my-step to 1.0.0 and returns an empty schema, and the tool
 * store supplies the script text.
 */
using Jint;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Octopus.Data;
using Serilog;

namespace Octopus.Tests.Core.StepPackages;

public class StepPackageInputsMigratorTests
{
    [Fact]
    public async Task Migrator_script_can_call_console_log()
    {
        var store = Substitute.For<IStepPackageStore>();
        store.TryGetLatestVersionForMajorVersion("my-step", 1).Returns("1.0.0");
        store.TryGetInputSchema(Arg.Any<string>(), Arg.Any<string>(), Arg.Any<CancellationToken>())
            .Returns(Result<string>.Success("{}"));
        var tools = Substitute.For<IStepFrameworkToolStore>();
        tools.GetMigrator(Arg.Any<CancellationToken>())
            .Returns("module.exports = function (inputs) { console.log('migrating'); return inputs; };");
        var migrator = new StepPackageInputsMigrator(store, new Engine(), Substitute.For<ILogger>(), tools);

        // Inputs at 2.0.0 are migrated to major version 1: the result takes the version the store
        // resolved for that major and the inputs the identity script returned unchanged.
        var result = await migrator.Migrate("my-step", "2.0.0", 1, new StepPackageInputs(JObject.Parse("{\"name\":\"a\"}")), CancellationToken.None);

        Assert.Equal("1.0.0", result.Version);
        Assert.Equal("a", result.Inputs.GetValueAt("name"));
    }
}
