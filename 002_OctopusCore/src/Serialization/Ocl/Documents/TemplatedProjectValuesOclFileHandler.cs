/*
 * Stores the templated project values as one OCL document at a fixed file,
 * "templated_project_values", using the shared single-file read, write and delete logic.
 */
using Octopus.Core.Model.Projects;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class TemplatedProjectValuesOclFileHandler : SingleDocumentOclFileHandler<TemplatedProjectValues, TemplatedProjectValuesIdentifier>
{
    public TemplatedProjectValuesOclFileHandler(IOclHandler handler) : base(handler)
    {
    }

    protected override OclFileInfo GetOclFileInfo()
    {
        return new OclFileInfo("templated_project_values", null);
    }
}
