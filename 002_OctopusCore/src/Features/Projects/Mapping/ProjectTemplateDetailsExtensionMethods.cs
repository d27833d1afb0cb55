/*
 * Extension methods that map between ProjectTemplateDetails and ProjectTemplateDetailsResource in
 * both directions, carrying the slug, version and version mask.
 */
using System;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Mapping
{
    public static class ProjectTemplateDetailsExtensionMethods
    {
        public static ProjectTemplateDetailsResource ToProjectTemplateDetailsResource(this ProjectTemplateDetails source)
        {
            // The resource constructor takes its arguments positionally as slug, mask and version,
            // so the mask sits between the two identifier parts.
            return new ProjectTemplateDetailsResource(source.Identifier.Slug, source.UpgradeConstraint.VersionMask, source.Identifier.Version);
        }

        public static ProjectTemplateDetails ToProjectTemplateDetails(this ProjectTemplateDetailsResource source)
        {
            try
            {
                // The mask is parsed first; a DomainException from UpgradeConstraint.Create or the
                // constructors is rethrown as a plain Exception that keeps the original as its
                // inner exception.
                var template = UpgradeConstraint.Create(source.VersionMask);
                return new ProjectTemplateDetails(new ProjectTemplateVersionIdentifier(source.Slug, source.Version), template);
            }
            catch (DomainException ex)
            {
                throw new Exception("The project template details provided were not valid: " + ex.Message, ex);
            }
        }
    }
}
