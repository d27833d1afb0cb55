/*
 * Supplies the single-document base handler with the file "deployment_process", where a project's
 * deployment process is kept as OCL.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class DeploymentProcessOclFileHandler(IOclHandler handler) : SingleDocumentOclFileHandler< DeploymentProcess, DeploymentProcessIdentifier>(handler)
{
    protected override OclFileInfo GetOclFileInfo()
    {
        return new OclFileInfo("deployment_process");
    }
}
