/*
 * Builds OclFileInfo values that place process templates in the process-templates folder, named
 * either by an existing file name or by an identifier's slug.
 */
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class ProcessTemplateOclFileInfo
{
    public const string FolderName = "process-templates";

    public static OclFileInfo FromFileName(string fileName)
    {
        return new OclFileInfo(fileName, FolderName);
    }

    public static OclFileInfo FromProcessTemplateIdentifier(ProcessTemplateIdentifier id)
    {
        return new OclFileInfo(id.Slug, FolderName);
    }
}
