/*
 * Stores project variables in one OCL file named variables with no folder, the location
 * GetOclFileInfo gives the SingleDocumentOclFileHandler base.
 */
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectVariablesOclFileHandler : SingleDocumentOclFileHandler<ProjectVariables, VariableSetIdentifier>
    {
        public ProjectVariablesOclFileHandler(IOclHandler handler) : base(handler)
        {
        }

        protected override OclFileInfo GetOclFileInfo()
        {
            return new OclFileInfo("variables", null);
        }
    }
}
