using Nevermore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Configuration;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator;
using Octopus.Migrator.Commands;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;

namespace Octopus.Tests.Migrator;

public class ImportTests
{
    [Fact]
    public async Task Space_import_goes_past_the_password_check_only_with_the_export_password()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var metadata = new ServerMetadata("server", new Version(2020, 1, 0), DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(directory, "metadata.json"), JsonConvert.SerializeObject(metadata, JsonSettings.ForExportedFiles(StoredMasterKeyEncryption.FromPassword("right"))));

        var instanceSelector = Substitute.For<IApplicationInstanceSelector>();
        instanceSelector.GetCurrentInstance().Returns(new ApplicationInstanceConfiguration("Main", null, Substitute.For<IKeyValueStore>(), Substitute.For<IWritableKeyValueStore>()));

        Task Import(string password)
        {
            Octopus.Shared.Startup.ICommand command = new SpaceImportFilesCommand(null!, null!,
                new Lazy<Octopus.Core.RelationalStorage.IRawRelationalStore>(() => throw new InvalidOperationException("past the password check")),
                null!, null!, Array.Empty<IImporter>(), null!,
                instanceSelector, Substitute.For<Serilog.ILogger>(), Substitute.For<ILogFileOnlyLogger>());
            return command.Start(new[] { "--directory=" + directory, "--password=" + password }, Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None);
        }

        Assert.Equal("past the password check", (await Assert.ThrowsAsync<InvalidOperationException>(() => Import("right"))).Message);
        Assert.NotEqual("past the password check", (await Assert.ThrowsAnyAsync<Exception>(() => Import("wrong"))).Message);
    }
}
