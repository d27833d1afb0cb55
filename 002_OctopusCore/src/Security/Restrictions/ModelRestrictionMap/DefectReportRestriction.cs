/*
 * Authorizes defect reports in a space through a custom restriction: creating a
 * DefectReportRequest needs the DefectReport permission for the request's project. The request
 * type carries only a space, a project and an ID, which is enough for the restriction to place it
 * in a space and check the project.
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

    public class DefectReportRestrictionDefinition : SpaceDocumentRestrictionDefinition<DefectReportRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DefectReportRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<DefectReportRestriction>();
        }
    }

    /// <summary>
    /// The permission is scoped by projects only, matching the ForProject check in CanCreate.
    /// </summary>
    [ApplicableSpacePermissions(Permission.DefectReport, PermissionScoping.Projects)]
    public class DefectReportRestriction : SpaceDocumentRestriction<DefectReportRequest>
    {
        public override RestrictionResult CanCreate(DefectReportRequest model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Builds a project-scoped authorization query and turns its result into a restriction
            // result that names DefectReport.
            return principal
                .When
                .Using(Permission.DefectReport)
                .ForProject(model.ProjectId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.DefectReport);
        }
    }

    public class DefectReportRequest : IMayHaveSpace, IId
    {
        public SpaceId SpaceId { get; set; }
        public ProjectId ProjectId { get; set; }
        public string Id { get; }
    }
}
