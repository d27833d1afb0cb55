/*
 * Answers which projects, library variable sets, tenants and deployment targets use a given
 * certificate. The request id is loaded as a certificate, and candidate users are then found with
 * queries run under all permissions. Each candidate group is passed through a Load* helper, which
 * keeps only the ids the single-partition principal may view and loads them into dictionaries
 * keyed by id. The request loop then keeps only candidates found in those dictionaries. Deployment
 * targets come from the document usage finder and are not filtered per item.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Permissions;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Filters.Tenants;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    /// <summary>
    /// Custom query responder whose result is a CertificateUsageResource with four usage lists
    /// filled in a fixed order: projects, library variable sets, tenants, then deployment targets.
    /// </summary>
    public class CertificateUsageResponder : CustomQueryResponder<CertificateUsageResponder>
    {
        /// <summary>
        /// Required "id" route parameter holding the certificate id; the certificate lookup uses it
        /// as given.
        /// </summary>
        private static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the certificate", true);
        private static readonly OctopusJsonRegistration<CertificateUsageResource> resultRegistration = RegisterReturnedResponse<CertificateUsageResource>();
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly Routes.Api.TenantRoutes tenantRoutes;
        readonly Routes.Api.LibraryVariableSetRoutes libraryVariableSetRoutes;
        readonly IDocumentUsageFinder usageFinder;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;
        readonly Routes.Api.ProjectRoutes projectRoutes;
        readonly ISpacePartition spacePartition;

        public CertificateUsageResponder(
            IOctopusRelationalTransaction transaction, 
            IEventStore eventStore,
            Routes.Api.TenantRoutes tenantRoutes,
            Routes.Api.LibraryVariableSetRoutes libraryVariableSetRoutes,
            Routes.Api.ProjectRoutes projectRoutes,
            ISpacePartition spacePartition,
            IDocumentUsageFinder usageFinder,
            ISinglePartitionPrincipal singlePartitionPrincipal
            )
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.tenantRoutes = tenantRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.projectRoutes = projectRoutes;
            this.spacePartition = spacePartition;
            this.usageFinder = usageFinder;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }
        
        /// <summary>
        /// No action-level permission is demanded; visibility is enforced per item by the
        /// LoadScoped* helpers instead.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id)) idParameter.BadRequestRegistration().Response();

            // Built for each request over the same transaction and routes, so each tenant's
            // variables can be read through its GetResource.
            var tenantVariableController = new TenantVariableController(transaction, ResourceMapper, eventStore, tenantRoutes, libraryVariableSetRoutes, projectRoutes, spacePartition);
            // LoadRequired is used rather than a plain load, so an unknown id does not reach the
            // usage queries below.
            var certificate = transaction.LoadRequired<Certificate>(id);

            var result = new CertificateUsageResource();
            
            // Finds unfrozen variable sets whose RelatedDocumentIds match the certificate id. The
            // inner join to Project on OwnerId = Id keeps only sets owned by a project. It runs
            // under all permissions, so authorization is applied later by LoadScopedProjects.
            var projectVariableSets = transaction.AsUserWithAllPermissions()
                .Query<VariableSet>()
                .Where("IsFrozen = 0 AND RelatedDocumentIds LIKE @certificateId")
                .InnerJoin(transaction.AsUserWithAllPermissions().TableQuery<Project>()
                    .On("OwnerId", JoinOperand.Table1, "Id"))
                .LikePipedParameter("certificateId", certificate.Id).ToList();
            var scopedProjects =
                LoadScopedProjects(projectVariableSets.Select(vs => vs.OwnerId).ToArray());
            // Same query as for projects, but the join to LibraryVariableSet keeps only sets owned
            // by a library variable set.
            var libraryVariableSets = transaction.AsUserWithAllPermissions()
                .Query<VariableSet>()
                .Where("IsFrozen = 0 AND RelatedDocumentIds LIKE @certificateId")
                .InnerJoin(transaction.AsUserWithAllPermissions().TableQuery<LibraryVariableSet>()
                    .On("OwnerId", JoinOperand.Table1, "Id"))
                .LikePipedParameter("certificateId", certificate.Id).ToList();
            var scopedLibraryVariableSets =
                LoadScopedLibraryVariableSets(libraryVariableSets.Select(lvs => lvs.OwnerId).ToArray());
            // Loads every tenant and builds each tenant's variable resource, limited to this space
            // partition. Only tenants with at least one matching certificate template are kept, so
            // the cost grows with the total tenant count.
            var tenants = transaction.AsUserWithAllPermissions().Query<Tenant>()
                                      .ToList()
                                      .Select(tenant => new
                                      {
                                          Tenant = tenant,
                                          Usages = GetTenantVariableUsages(id, tenantVariableController.GetResource(OctopusPrincipal.LimitToSinglePartition(this.spacePartition), tenant.Id))
                                      })
                                      .Where(x => x.Usages.Any())
                                      .ToList();
            var scopedTenants = LoadScopedTenants(tenants.Select(t => t.Tenant.Id).ToArray());

            // Project usages
            foreach (var variableSet in projectVariableSets)
            {
                // Skips variable sets whose owning project was filtered out by LoadScopedProjects,
                // so projects the caller cannot view never appear.
                if (!scopedProjects.ContainsKey(variableSet.OwnerId)) continue;
                var project = scopedProjects.FirstOrDefault(x => x.Value.Id == variableSet.OwnerId);
                if (project.Value != null)
                    result.ProjectUsages.Add(ResourceMapper.ConvertTo<ProjectResource>(project.Value));
            }

            // Project Library Variable set usages
            foreach (var varSet in libraryVariableSets)
            {
                // Looks up the owner in the scoped dictionary, so only library variable sets that
                // passed the LibraryVariableSetView check are returned.
                if (scopedLibraryVariableSets.ContainsKey(varSet.OwnerId))
                    result.LibraryVariableSetUsages.Add(
                        ResourceMapper.ConvertTo<LibraryVariableSetResource>(scopedLibraryVariableSets[varSet.OwnerId]));
            }

            // Tenant usages
            foreach (var tenant in tenants.Select(x => x.Tenant))
            {
                // Tenants with usages but without TenantView permission are dropped here.
                if (scopedTenants.ContainsKey(tenant.Id))
                {
                    result.TenantUsages.Add(ResourceMapper.ConvertTo<TenantResource>(tenant));
                }
            }

            // Deployment Targets                                                                              
            var targetsReferencingTenant =                                                                   
                usageFinder.FindReferences(transaction, certificate)                                         
                           .Where(reference => reference.Relationship == RelationshipIdentifier.Certificate.ToString())
                           .Select(reference => reference.Document);

            var deploymentTargets = targetsReferencingTenant.Cast<DeploymentTarget>().Select(deploymentTarget =>
                ResourceMapper.ConvertTo<DeploymentTargetResource>(deploymentTarget));
            result.DeploymentTargetUsages.AddRange(deploymentTargets);
            
            return resultRegistration.ReturnOctopusJson(this, result);
        }

        /// <summary>
        /// Returns the distinct names of certificate-typed templates whose value equals the
        /// certificate id, drawn from the tenant's library and project variables. Library variables
        /// map a template id directly to a value. Project variables are one level deeper, so they
        /// are flattened with SelectMany before matching. A template named "Cert" matched in both
        /// sections yields "Cert" once because of the final Distinct. The caller only checks
        /// whether the list is empty.
        /// </summary>
        private static ICollection<string> GetTenantVariableUsages(string certificateId, TenantVariableResource tenantVariables)
        {
            return tenantVariables.LibraryVariables
                                  .Select(lv => new { lv, v = lv.Value.Variables })
                                  .SelectMany(a => a.lv.Value.Templates, (a, template) => new { a, template })
                                  .Where(a => a.template.IsCertificate())
                                  .Where(a => a.a.v.Any(v =>
                                              v.Key == a.template.Id && v.Value.Value != null && v.Value.Value == certificateId))
                                  .Select(a => a.template)
                .Union(tenantVariables.ProjectVariables
                                           .Select(lv => new { lv, v = lv.Value.Variables })
                                           .SelectMany(a => a.lv.Value.Templates, (a, template) => new {a, template})
                                           .Where(a => a.template.IsCertificate())
                                           .Where(a => a.a.v.SelectMany(v => v.Value).Any(v =>
                                                v.Key == a.template.Id && v.Value.Value != null && v.Value.Value == certificateId))
                                           .Select(a => a.template))
                .Select(t => t.Name)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Returns an empty dictionary for empty input or when nothing passes authorization, so no
        /// query runs with an empty IN list.
        /// </summary>
        Dictionary<string, Project> LoadScopedProjects(string[] projectIds)
        {
            if (!projectIds.Any())
                return new Dictionary<string, Project>();

            // Each project id is checked for ProjectView with wildcard tenant and project-group
            // entries in the same scope array, and only ids that pass are loaded.
            var scopedIds = projectIds
                .Where(p => singlePartitionPrincipal.IsAuthorizedFor(Permission.ProjectView, new[] {p, "tenants-*", "projectgroups-*"}))
                .ToArray();

            if (!scopedIds.Any())
                return new Dictionary<string, Project>();

            // Loads the authorized projects in one IN query under all permissions, because
            // filtering has already happened. The result is keyed by Id for the lookups in the
            // request loop.
            return transaction.AsUserWithAllPermissions().Query<Project>().Where("Id", ArraySqlOperand.In, scopedIds).ToList().ToDictionary(x => x.Id);
        }

        /// <summary>
        /// Same pattern as LoadScopedProjects, checking LibraryVariableSetView against the set's id
        /// alone.
        /// </summary>
        Dictionary<string, LibraryVariableSet> LoadScopedLibraryVariableSets(string[] libraryVariableSetIds)
        {
            if (!libraryVariableSetIds.Any())
                return new Dictionary<string, LibraryVariableSet>();

            var scopedIds = libraryVariableSetIds
                .Where(x => singlePartitionPrincipal.IsAuthorizedFor(Permission.LibraryVariableSetView, x))
                .ToArray();

            if (!scopedIds.Any())
                return new Dictionary<string, LibraryVariableSet>();

            // This load runs on the transaction directly, not through AsUserWithAllPermissions.
            return transaction.Query<LibraryVariableSet>().Where("Id", ArraySqlOperand.In, scopedIds).ToList().ToDictionary(x => x.Id);
        }

        /// <summary>
        /// Keeps the tenant ids that pass TenantView and loads them keyed by Id for the containment
        /// check in the tenant loop.
        /// </summary>
        Dictionary<string, Tenant> LoadScopedTenants(string[] tenantIds)
        {
            if (!tenantIds.Any())
                return new Dictionary<string, Tenant>();

            var scopedIds = tenantIds.Where(x =>
                singlePartitionPrincipal
                    .IsAuthorizedFor(Permission.TenantView, x)).ToArray();

            return transaction.Query<Tenant>().Where("Id", ArraySqlOperand.In, scopedIds).ToList().ToDictionary(x => x.Id);
        }
    }
}
