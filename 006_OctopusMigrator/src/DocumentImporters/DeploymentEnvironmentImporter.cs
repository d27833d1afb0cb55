using Octopus.Core.Model.Environments;
using Octopus.Core.Validation;

namespace Octopus.Migrator.DocumentImporters
{
    /// <summary>
    /// Environments are matched on their names, as the convention does.
    /// </summary>
    public class DeploymentEnvironmentImporter : ConventionBasedImporter<DeploymentEnvironment, DeploymentEnvironmentDocumentValidator>
    {
    }
}
