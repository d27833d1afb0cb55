/*
 * Imports the project's deployment settings into Git as a single-document migration step; the
 * ImportSingleStep base does all the work, receiving the indexed deployment settings stores, the
 * OCL document service and the logger unchanged.
 */
using Autofac.Features.Indexed;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.Documents;
using Serilog;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0002ImportDeploymentSettings : ImportSingleStep<DeploymentSettings, DeploymentSettingsIdentifier>
{
    public Migration0002ImportDeploymentSettings(IIndex<string, IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier>> deploymentSettingsRemoveAggregate, IGitOclDocumentService documentService, ILogger logger)
        : base(deploymentSettingsRemoveAggregate, documentService, logger)
    {
    }
}
