// Written from its one caller, ImportTaskController (the "ImportProjects" task type); no part holds it under this shape.
using Octopus.Core.Features.ServerTasks.TaskArguments;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport;

/// <summary>
/// Imports the projects of an export package into the space named in the arguments. The package
/// comes from the arguments' import source (an uploaded file, or an export task of another space)
/// and is opened with the arguments' password; progress goes to the task log.
/// </summary>
public interface IImporter
{
    Task Import(ImportTaskArguments importTaskArguments, ITaskLog taskLog, CancellationToken cancellationToken);
}
