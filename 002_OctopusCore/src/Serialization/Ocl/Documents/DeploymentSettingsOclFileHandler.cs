/*
 * Points the single-document base handler at the OCL file "deployment_settings" for deployment
 * settings and passes the shared IOclHandler through.
 */
using Octopus.Core.Model.Projects;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class DeploymentSettingsOclFileHandler (
    IOclHandler handler
) : SingleDocumentOclFileHandler<DeploymentSettings, DeploymentSettingsIdentifier>(handler)
{
    protected override OclFileInfo GetOclFileInfo()
    {
        return new OclFileInfo("deployment_settings");
    }
}
