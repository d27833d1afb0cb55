/*
 * Runs a project export as a server task registered under ExportProjects. Execute first resolves
 * the one space the task is partitioned to. It then asks the exporter to export Project documents,
 * keyed by string, for that space with the task arguments.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport
{
    [TaskController("ExportProjects", typeof(ProjectExportTaskArguments))]
    class ProjectExportTaskController : ITaskController
    {
        readonly ProjectExportTaskArguments taskArguments;
        readonly IExporter exporter;
        readonly SpacePartitionsDefinition spacePartitionsDefinition;

        public ProjectExportTaskController(ProjectExportTaskArguments taskArguments, IExporter exporter, SpacePartitionsDefinition spacePartitionsDefinition)
        {
            this.taskArguments = taskArguments;
            this.exporter = exporter;
            this.spacePartitionsDefinition = spacePartitionsDefinition;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // GetSpaceId is evaluated before the exporter is called, so a task without exactly one
            // space fails without exporting anything.
            await exporter.Export<Project, string, ProjectExportTaskArguments>(GetSpaceId(), taskArguments, cancellationToken);
        }

        SpaceId GetSpaceId()
        {
            // Zero space ids and several space ids both throw. The message joins the ids with
            // commas, so an empty set shows as empty quotes.
            if (spacePartitionsDefinition.SpecificSpaceIds.Count != 1)
                throw new Exception("The project export task should be running in the context of a single space context. Context: '" + string.Join(", ", spacePartitionsDefinition.SpecificSpaceIds) + "'");

            return spacePartitionsDefinition.SpecificSpaceIds.Single();
        }
    }
}
