/*
 * Response listing process template versions under the name VersionedProcessTemplates. The public
 * constructor stores the given array as it is, and the protected parameterless one lets
 * serializers fill it instead.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetSharedProcessTemplateVersionsBySlugBffResponse : IResponse
{
    public GetSharedProcessTemplateVersionsBySlugBffResponse(
        ProcessTemplateVersionResource[] versionedProcessTemplates)
    {
        VersionedProcessTemplates = versionedProcessTemplates;
    }

    //Needed for serialization and deserialization
    protected GetSharedProcessTemplateVersionsBySlugBffResponse()
    {
    }

    [Required]
    public ProcessTemplateVersionResource[] VersionedProcessTemplates { get; set; }
}
