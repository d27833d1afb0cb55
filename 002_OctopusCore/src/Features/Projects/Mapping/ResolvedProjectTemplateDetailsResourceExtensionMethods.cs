/*
 * Maps project template details between model and resource forms. Resolved details carry a slug, a
 * version mask and the resolved version. Converting back rebuilds the upgrade constraint from the
 * mask, and a DomainException from an invalid mask is rethrown as a plain Exception with a
 * prefixed message, keeping the original as the inner exception. Unresolved details keep only the
 * slug and the constraint, dropping the version and the sharing flag.
 */
using System;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Mapping;

public static class ResolvedProjectTemplateDetailsResourceExtensionMethods
{
    /// <summary>
    /// The upgrade constraint is written out as its version mask string, which is the form the
    /// reverse methods parse back with UpgradeConstraint.Create.
    /// </summary>
    public static ResolvedProjectTemplateDetailsResource ToResolvedProjectTemplateDetailsResource(this ResolvedProjectTemplateDetails source)
        => new(source.Identifier.Slug, source.UpgradeConstraint.VersionMask, source.Identifier.Version)
        {
            IsShared = source.IsShared
        };
    
    public static ResolvedProjectTemplateDetails ToResolvedProjectTemplateDetails(this ResolvedProjectTemplateDetailsResource source)
    {
        try
        {
            var upgradeConstraint = UpgradeConstraint.Create(source.VersionMask);

            return new ResolvedProjectTemplateDetails(new ProjectTemplateVersionIdentifier(source.Slug, source.Version), upgradeConstraint, source.IsShared);
        }
        catch(DomainException exception)
        {
            throw new Exception($"The project template details are not valid: {exception.Message}", exception);
        }
    }

    public static UnresolvedProjectTemplateDetails ToUnresolvedProjectTemplateDetails(this ResolvedProjectTemplateDetailsResource source)
    {
        try
        {
            var upgradeConstraint = UpgradeConstraint.Create(source.VersionMask);

            return new UnresolvedProjectTemplateDetails(source.Slug, upgradeConstraint);
        }
        catch(DomainException exception)
        {
            throw new Exception($"The project template details are not valid: {exception.Message}", exception);
        }
    }

    public static UnresolvedProjectTemplateDetails ToUnresolvedProjectTemplateDetails(this ResolvedProjectTemplateDetails source)
        => new(source.Identifier.Slug, source.UpgradeConstraint);
}
