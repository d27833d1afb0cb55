/*
 * Authorizes resolving defects in a space with a custom restriction on DefectResolveRequest. Only
 * creation is checked, and it needs DefectResolve granted for the request's project. The request
 * model holds just the space and project it targets, plus an ID.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using System.Linq.Expressions;
        using Octopus.Core.Diagnostics;
        using Octopus.Core.Model;
    using Octopus.Core.Model.Users;
    using Octopus.Core.RelationalStorage;
    using Octopus.Core.Resources;
    using Octopus.Core.Security;
    using Octopus.Core.Security.Permissions;
    using Octopus.Core.Security.Restrictions;
    using Octopus.Data.Model;
    using CalvaDor.MessageContracts.Features.Projects;
    using CalvaDor.MessageContracts.Features.Spaces;

    public class DefectResolveRestrictionDefinition : SpaceDocumentRestrictionDefinition<DefectResolveRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DefectResolveRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<DefectResolveRestriction>();
        }
    }

    /// <summary>
    /// Projects are the only scoping for DefectResolve, which is what ForProject below checks.
    /// </summary>
    [ApplicableSpacePermissions(Permission.DefectResolve, PermissionScoping.Projects)]
    public class DefectResolveRestriction : SpaceDocumentRestriction<DefectResolveRequest>
    {
        public override RestrictionResult CanCreate(DefectResolveRequest model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The outcome of the project-scoped check is converted to a restriction result naming
            // DefectResolve.
            return principal
                .When
                .Using(Permission.DefectResolve)
                .ForProject(model.ProjectId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.DefectResolve);
        }
    }

    /// <summary>
    /// SpaceId places the request in a space; ProjectId feeds the project check.
    /// </summary>
    public class DefectResolveRequest : IMayHaveSpace, IId
    {
        public SpaceId SpaceId { get; set; }
        public ProjectId ProjectId { get; set; }
        public string Id { get; }
    }
}
