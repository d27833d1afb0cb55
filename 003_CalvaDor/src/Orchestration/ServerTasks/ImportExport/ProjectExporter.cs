// A plain stand-in for the project import/export engine (outside code not available here): it writes the requested projects, as the program's own export model, into one password-encrypted file kept as a task artifact.
using Halibut;
using Newtonsoft.Json;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Tasks;
using Octopus.Shared;
using Octopus.Shared.Security;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport;

/// <summary>
/// Exports projects of one space: each requested project is copied into its export model
/// (ProjectExport), the lot is written as JSON with the storage serializer settings, encrypted
/// with the task's password (AesEncryption) and saved as an artifact of the running task.
/// Related documents (processes, variables, channels, ...) are not gathered: that is the engine's
/// work.
/// </summary>
public class ProjectExporter : IExporter
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IArtifactFactory artifactFactory;
    readonly IArtifactStore artifactStore;
    readonly ITaskContext taskContext;
    readonly ITaskLogStack taskLogStack;
    readonly ITaskLogFactory taskLogFactory;
    readonly JsonSerializerSettings serializerSettings;

    public ProjectExporter(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IArtifactFactory artifactFactory,
        IArtifactStore artifactStore,
        ITaskContext taskContext,
        ITaskLogStack taskLogStack,
        ITaskLogFactory taskLogFactory,
        IMasterKeyEncryption masterKeyEncryption,
        IRelationalStorageSerializerSettingsInitializer serializerInitializer)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.artifactFactory = artifactFactory;
        this.artifactStore = artifactStore;
        this.taskContext = taskContext;
        this.taskLogStack = taskLogStack;
        this.taskLogFactory = taskLogFactory;
        serializerSettings = CreateSerializerSettings(masterKeyEncryption, serializerInitializer);
    }

    public async Task Export<TDocument, TKey, TArguments>(SpaceId spaceId, TArguments arguments, CancellationToken cancellationToken)
    {
        if (typeof(TDocument) != typeof(Project) || arguments is not ProjectExportTaskArguments projectExportArguments)
            throw new NotSupportedException($"The export stand-in exports projects only, not {typeof(TDocument).Name} documents.");

        var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
        var projectIds = projectExportArguments.ProjectIds.Select(p => p.Value).Distinct().ToArray();
        taskLog.Info($"Exporting {projectIds.Length} project(s) from space {spaceId.Value}");

        var projects = await unitOfWorkExecutor.Execute<IDocumentStore<Project, string>, IReadOnlyList<Project>>(
            async (projectDocumentStore, ct) => await projectDocumentStore.TryGetManyAsync(projectIds, ct),
            cancellationToken,
            "ExportProjects");
        var projectsInSpace = projects.Where(p => p.SpaceId == spaceId).ToArray();

        var missing = projectIds.Except(projectsInSpace.Select(p => p.Id)).ToArray();
        if (missing.Any())
            throw new ControlledFailureException($"These projects were not found in space {spaceId.Value}: {string.Join(", ", missing)}");

        var exportFile = new ExportFile
        {
            SpaceId = spaceId,
            Projects = projectsInSpace.Select(p => new ProjectExport(p)).ToList()
        };
        foreach (var project in exportFile.Projects)
            taskLog.Verbose($"Exporting project {project.Name} ({project.Id})");

        var json = JsonConvert.SerializeObject(exportFile, serializerSettings);
        var encrypted = new AesEncryption(projectExportArguments.Password?.Value!).Encrypt(json);

        var artifactName = $"ProjectExport-{spaceId.Value}-{taskContext.TaskId}{ExportFile.Extension}";
        var artifact = await artifactFactory.Create(taskContext.TaskId.ToServerTaskId()!, artifactName, taskLog.CorrelationId, cancellationToken);
        await artifactStore.Save(artifact, DataStream.FromBytes(encrypted), cancellationToken);

        taskLog.Info($"Exported {exportFile.Projects.Count} project(s) to the artifact {artifactName}, encrypted with the password given");
    }

    /// <summary>
    /// The storage serializer settings, which know the program's tiny types and documents; the
    /// importer reads the file back with the same settings.
    /// </summary>
    internal static JsonSerializerSettings CreateSerializerSettings(IMasterKeyEncryption masterKeyEncryption, IRelationalStorageSerializerSettingsInitializer serializerInitializer)
    {
        var settings = new JsonSerializerSettings();
        serializerInitializer.Initialize(settings, masterKeyEncryption);
        return settings;
    }

    /// <summary>
    /// What an export file holds once decrypted.
    /// </summary>
    public class ExportFile
    {
        public const string Extension = ".json.encrypted";

        public SpaceId SpaceId { get; set; } = null!;
        public List<ProjectExport> Projects { get; set; } = [];
    }
}
