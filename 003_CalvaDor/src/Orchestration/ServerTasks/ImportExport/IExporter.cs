// Written from its one caller, ProjectExportTaskController (the "ExportProjects" task type); no part holds it under this shape.
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport;

/// <summary>
/// Exports documents of type TDocument (keyed by TKey) from one space into an export package,
/// protected by the password the task arguments carry (for projects: ProjectExportTaskArguments,
/// naming the projects to export).
/// </summary>
public interface IExporter
{
    Task Export<TDocument, TKey, TArguments>(SpaceId spaceId, TArguments arguments, CancellationToken cancellationToken);
}
