/*
 * Reads the summary of a process template from its OCL. Writing is unsupported and always throws
 * NotSupportedException. Reading deserializes the text and builds a fresh summary, whose
 * identifier comes from the Git ref and the lowercased file name.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProcessTemplateSummaryOclTransform : IOclTransform<ProcessTemplateSummary>
{
    readonly IOclSerializer oclSerializer;

    public ProcessTemplateSummaryOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(ProcessTemplateSummary model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        
        throw new NotSupportedException("ProcessTemplateSummary is read-only. Use ProcessTemplate to write process templates.");
    }

    public async Task<ProcessTemplateSummary> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        var slug = fileInfo.BareName.ToLower();

        var summary = oclSerializer.Deserialize<ProcessTemplateSummary>(ocl);

        // Only the name, description and icon are copied across. Any other deserialized data is
        // dropped, and any identifier in the OCL is ignored.
        var processTemplateSummary = new ProcessTemplateSummary(
            new ProcessTemplateIdentifier(gitRef, slug),
            summary.Name,
            summary.Description,
            summary.Icon
        );

        await Task.CompletedTask;
        return processTemplateSummary;
    }
}
