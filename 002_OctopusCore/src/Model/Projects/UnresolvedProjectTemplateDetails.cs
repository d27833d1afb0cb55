/*
 * A record pairing a project template slug with an upgrade constraint. DeepClone builds a new
 * record from the same two values.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    public partial record UnresolvedProjectTemplateDetails(ProjectTemplateSlug Slug, UpgradeConstraint UpgradeConstraint) : IDeepCloneable<UnresolvedProjectTemplateDetails>
    {
        public UnresolvedProjectTemplateDetails DeepClone()
        {
            // Both values are passed through as-is, not cloned.
            return new UnresolvedProjectTemplateDetails(Slug, UpgradeConstraint);
        }
    }
}
