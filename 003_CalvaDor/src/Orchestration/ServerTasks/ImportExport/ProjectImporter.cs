// A plain stand-in for the project import/export engine (outside code not available here): it opens an uploaded export file with the task's password and logs what it holds, then fails the task, since matching its references into a space is the engine's work.
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.MasterKey;
using Octopus.ImportExport.Import;
using Octopus.Shared;
using Octopus.Shared.Security;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport;

/// <summary>
/// Reads a project export file (as ProjectExporter writes it) uploaded into the target space's
/// imports folder, decrypts it with the task's password and logs the projects it holds. It
/// imports nothing: the task fails with a message saying the import engine is not in this build.
/// </summary>
public class ProjectImporter : IImporter
{
    const string NoEngineMessage = "Importing projects needs the project import/export engine, which this build does not have. Nothing was imported.";

    readonly UploadedFilePathProvider uploadedFilePathProvider;
    readonly JsonSerializerSettings serializerSettings;

    public ProjectImporter(
        UploadedFilePathProvider uploadedFilePathProvider,
        IMasterKeyEncryption masterKeyEncryption,
        IRelationalStorageSerializerSettingsInitializer serializerInitializer)
    {
        this.uploadedFilePathProvider = uploadedFilePathProvider;
        serializerSettings = ProjectExporter.CreateSerializerSettings(masterKeyEncryption, serializerInitializer);
    }

    public async Task Import(ImportTaskArguments importTaskArguments, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        if (importTaskArguments.ImportSource is not ProjectImportFromUploadSource uploadSource)
        {
            // An import from another space's export task: the engine finds that export; this
            // stand-in reads uploaded files only.
            var sourceDescription = importTaskArguments.ImportSource is ProjectImportFromSpaceSource spaceSource
                ? $"the export task {spaceSource.TaskId} of space {spaceSource.SpaceId?.Value}"
                : $"an import source of type '{importTaskArguments.ImportSource?.Type}'";
            taskLog.Info($"Importing projects into space {importTaskArguments.SpaceId.Value} from {sourceDescription}");
            throw new ControlledFailureException(NoEngineMessage);
        }

        var filePath = Path.Combine(uploadedFilePathProvider.UploadedProjectImportFileDirectory(importTaskArguments.SpaceId), uploadSource.UploadedFileId);
        taskLog.Info($"Importing projects into space {importTaskArguments.SpaceId.Value} from the uploaded file {uploadSource.UploadedFileId}");
        if (!File.Exists(filePath))
            throw new ControlledFailureException($"The uploaded file {uploadSource.UploadedFileId} was not found in {Path.GetDirectoryName(filePath)}.");

        var encrypted = await File.ReadAllBytesAsync(filePath, cancellationToken);
        ProjectExporter.ExportFile exportFile;
        try
        {
            var json = new AesEncryption(importTaskArguments.Password?.Value!).Decrypt(encrypted);
            exportFile = JsonConvert.DeserializeObject<ProjectExporter.ExportFile>(json, serializerSettings)!;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new ControlledFailureException($"The uploaded file {uploadSource.UploadedFileId} could not be opened with the password given, or is not a project export file.", ex);
        }

        taskLog.Info($"The file holds {exportFile.Projects.Count} project(s) exported from space {exportFile.SpaceId?.Value}:");
        foreach (var project in exportFile.Projects)
            taskLog.Info($"  {project.Name} ({project.Id})");

        throw new ControlledFailureException(NoEngineMessage);
    }
}
