// Arguments of the ExportProjects server task (ServerTaskFactory writes them, ProjectExportTaskController hands them to the exporter): written from those calls.
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// The projects to export and the password that protects the export.
    /// </summary>
    public class ProjectExportTaskArguments
    {
        public ProjectId[] ProjectIds { get; set; } = [];
        public SensitiveString Password { get; set; }
    }
}
