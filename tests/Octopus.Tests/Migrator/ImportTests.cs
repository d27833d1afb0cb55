/*
 * Covers the space import command's password check and the identity map's id translation. The
 * first test writes a metadata file with settings built from one password, then starts the import
 * with the right password and with a wrong one. A relational store that throws a known message on
 * first use shows how far each import got. The second test matches two imported documents and
 * checks that translating a prefix keeps an id that is already its own translation.
 */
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
        // The metadata is serialized with export settings built from the password "right", which
        // the import must use to read it back.
        File.WriteAllText(Path.Combine(directory, "metadata.json"), JsonConvert.SerializeObject(metadata, JsonSettings.ForExportedFiles(StoredMasterKeyEncryption.FromPassword("right"))));

        var instanceSelector = Substitute.For<IApplicationInstanceSelector>();
        instanceSelector.GetCurrentInstance().Returns(new ApplicationInstanceConfiguration("Main", null, Substitute.For<IKeyValueStore>(), Substitute.For<IWritableKeyValueStore>()));

        // Builds and starts the import command with the given password. Dependencies that the
        // password check never reaches are passed as null.
        Task Import(string password)
        {
            Octopus.Shared.Startup.ICommand command = new SpaceImportFilesCommand(null!, null!,
                new Lazy<Octopus.Core.RelationalStorage.IRawRelationalStore>(() => throw new InvalidOperationException("past the password check")),
                null!, null!, Array.Empty<IImporter>(), null!,
                instanceSelector, Substitute.For<Serilog.ILogger>(), Substitute.For<ILogFileOnlyLogger>());
            return command.Start(new[] { "--directory=" + directory, "--password=" + password }, Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None);
        }

        // The right password gets as far as the store, whose lazy factory throws the marker
        // message.
        Assert.Equal("past the password check", (await Assert.ThrowsAsync<InvalidOperationException>(() => Import("right"))).Message);
        // The wrong password must fail with some other exception, before the store is reached.
        Assert.NotEqual("past the password check", (await Assert.ThrowsAnyAsync<Exception>(() => Import("wrong"))).Message);
    }

    [Fact]
    public void Translating_an_id_that_already_is_its_translation_keeps_it_mapped()
    {
        var map = new IdentityMap(Substitute.For<IRelationalTransaction>());
        var project = new ImportedDocument(JObject.Parse("{'@metadata':{'Raven-Entity-Name':'Projects','@id':'Projects-1'},'Name':'Web'}"), JsonSerializer.CreateDefault(), null!);
        var variables = new ImportedDocument(JObject.Parse("{'@metadata':{'Raven-Entity-Name':'VariableSets','@id':'variableset-Projects-1'}}"), JsonSerializer.CreateDefault(), null!);
        var importer = Substitute.For<IImporter>();
        // The project is keyed by its name. The variable set is keyed by its own id and has
        // Projects-1 as its owner.
        importer.GetKeyForSource(project, null!).Returns(new KeyAndOwner { Key = "Web" });
        importer.GetKeyForSource(variables, null!).Returns(new KeyAndOwner { Key = "variableset-Projects-1", OwnerId = "Projects-1" });
        // Each document is matched with a factory that returns its target id. In both cases the
        // target id equals the source id.
        map.MatchImportedDocument(null!, importer, project, () => "Projects-1");
        map.MatchImportedDocument(null!, importer, variables, () => "variableset-Projects-1");

        // Translating the variableset- prefix must not lose the mapping whose source and target
        // ids are identical.
        map.TranslateId("variableset-");

        Assert.Equal("variableset-Projects-1", map.Remap("variableset-Projects-1"));
    }
}
