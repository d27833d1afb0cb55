/*
 * Converts a compliance policy to and from its OCL text. Writing serializes the model unchanged.
 * Reading deserializes the text and requires a non-blank name. It then derives both the identifier
 * and the slug from the file name, so any slug the OCL carries is replaced.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class CompliancePolicyOclTransform : IOclTransform<CompliancePolicy>
{
    readonly IOclSerializer oclSerializer;

    public CompliancePolicyOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(CompliancePolicy model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return oclSerializer.Serialize(model);
    }

    public async Task<CompliancePolicy> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // This is the bare file name in lowercase, so 'Audit' becomes 'audit'. The same value
        // feeds both the identifier and the slug below.
        var slug = fileInfo.BareName.ToLower();
        var compliancePolicy = oclSerializer.Deserialize<CompliancePolicy>(ocl);
        if (string.IsNullOrWhiteSpace(compliancePolicy.Name))
        {
            throw new OclException("The 'name' property must be defined.");
        }

        compliancePolicy.SetId(new CompliancePolicyIdentifier(gitRef, slug));
        compliancePolicy.ChangeSlug(slug);

        return compliancePolicy;
    }
}
