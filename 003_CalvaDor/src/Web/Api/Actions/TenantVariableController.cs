/*
 * Reads and saves the variable values a tenant holds for the project templates and library
 * variable set templates it is connected to. Reads load tenants, keep those the principal may
 * view, and build per-project and per-environment value dictionaries along with templates and
 * links. SetModel loads the tenant's stored values and connected projects once, then syncs project
 * values before library values. Both feed SyncTenantVariables, which pairs posted and stored
 * values by template id and uses SyncMap to pick delete, update or create. Each change is
 * permission-checked, recorded as an event and written through the query executor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Mapping;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantVariableController
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IResourceMapper resourceMapper;
        private readonly IEventStore eventStore;
        private readonly TenantRoutes tenantRoutes;
        private readonly LibraryVariableSetRoutes libraryVariableSetRoutes;
        private readonly ProjectRoutes projectRoutes;
        private readonly ISpacePartition spacePartition;

        public TenantVariableController(IOctopusQueryExecutor queryExecutor, IResourceMapper resourceMapper, IEventStore eventStore, TenantRoutes tenantRoutes, LibraryVariableSetRoutes libraryVariableSetRoutes, ProjectRoutes projectRoutes, ISpacePartition spacePartition)
        {
            this.queryExecutor = queryExecutor;
            this.resourceMapper = resourceMapper;
            this.eventStore = eventStore;
            this.tenantRoutes = tenantRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.projectRoutes = projectRoutes;
            this.spacePartition = spacePartition;
        }

        public TenantVariableResource GetResource(ISinglePartitionPrincipal principal, string tenantId)
        {
            // The tenant is loaded before the TenantView check runs, so the permission check only
            // happens once the id has resolved to a tenant.
            var tenant = queryExecutor.LoadRequired<Tenant>(tenantId);

            principal.VerifyAuthorizedFor(Permission.TenantView, tenantId);

            return BuildResource(principal, tenant);
        }

        public IReadOnlyList<TenantVariableResource> GetResources(ISinglePartitionPrincipal principal, string projectId)
        {
            // A null or empty projectId leaves the query unfiltered, so every tenant in the
            // partition is a candidate.
            var query = queryExecutor.Query<Tenant>();
            if (!string.IsNullOrEmpty(projectId))
                query = query.Where("[ProjectIds] LIKE @projectId").LikePipedParameter("projectId", projectId);

            // Authorization is applied in memory after all matching rows load, and each visible
            // tenant then runs BuildResource with its own queries, so cost grows with the tenant
            // count.
            return query.ToList().Where(t => principal.IsAuthorizedFor(Permission.TenantView, t.Id))
                .Select(t => BuildResource(principal, t)).ToArray();
        }

        public void SetModel(ISinglePartitionPrincipal principal, TenantVariableResource resource)
        {
            var tenantId = resource.TenantId;
            // Every stored value for the tenant is loaded once and shared by both sync passes;
            // each pass narrows it by owner id and environment, and the list is not updated as
            // rows are written.
            var existingVariableValues = queryExecutor.Query<TenantVariable>()
                .Where("[TenantId] = @tenantId")
                .Parameter("tenantId", tenantId)
                .ToList();
            var tenant = queryExecutor.LoadRequired<Tenant>(tenantId);
            // Only projects keyed in the tenant's ProjectEnvironments are loaded, so posted
            // variables for any other project find no match and are skipped.
            var projects = queryExecutor.Query<Project>()
                .Where("[Id] IN @projectIds")
                .Parameter("projectIds", tenant.ProjectEnvironments.Keys)
                .ToList();
            // Project values are synced before library values, and a permission failure in either
            // pass stops the remaining changes.
            SyncProjectVariables(principal, resource, tenant, projects, existingVariableValues);
            SyncLibraryVariables(principal, resource, tenant, projects, existingVariableValues);
        }

        void SyncLibraryVariables(ISinglePartitionPrincipal principal, TenantVariableResource resource, Tenant tenant, List<Project> projects, List<TenantVariable> existingVariableValues)
        {
            // Library variable sets are limited to those included by the tenant's connected
            // projects; Distinct keeps a set shared by several projects from loading twice.
            var libraryVariableSetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
            // With no ids the Load call is skipped and an empty array stands in.
            var libraryVariableSets = libraryVariableSetIds.Any() ? queryExecutor.Load<LibraryVariableSet>(libraryVariableSetIds) : new LibraryVariableSet[0];

            foreach (var libraryVariableSetVariableResource in resource.LibraryVariables)
            {
                // The set id comes from the posted value, not the dictionary key, and sets outside
                // the loaded list are skipped without error.
                var libraryVariableSetId = libraryVariableSetVariableResource.Value.LibraryVariableSetId;
                var postedVariableValues = libraryVariableSetVariableResource.Value.Variables;
                var libraryVariableSet = libraryVariableSets.FirstOrDefault(p => p.Id == libraryVariableSetId);
                if (libraryVariableSet == null)
                {
                    continue;
                }

                // Library values pass a null environment because they are stored unscoped, which
                // matches how CreateTemplateValueDictionary reads them back.
                SyncTenantVariables(principal, postedVariableValues, existingVariableValues,
                                    libraryVariableSet, tenant, null);
            }
        }

        private void SyncProjectVariables(ISinglePartitionPrincipal principal, TenantVariableResource resource, Tenant tenant, List<Project> projects, List<TenantVariable> existingVariableValues)
        {
            foreach (var postedProjectVariable in resource.ProjectVariables.Values)
            {
                var projectId = postedProjectVariable.ProjectId;
                // ProjectView is verified before the connection check, so a posted project the
                // principal cannot view throws even though it would otherwise be skipped.
                principal.VerifyAuthorizedFor(Permission.ProjectView, projectId, tenant.Id, "projectgroups-*");

                var project = projects.FirstOrDefault(p => p.Id == projectId);
                if (project == null)
                {
                    continue;
                }

                foreach (var postedEnvironmentVariables in postedProjectVariable.Variables)
                {
                    var environmentId = postedEnvironmentVariables.Key;
                    var postedVariableValues = postedEnvironmentVariables.Value;

                    // Environment keys are checked for VariableView but not against the tenant's
                    // ProjectEnvironments list for this project.
                    principal.VerifyAuthorizedFor(Permission.VariableView, projectId, environmentId, tenant.Id);
                    SyncTenantVariables(principal, postedVariableValues, existingVariableValues, project, tenant,
                                        environmentId);
                }
            }
        }

        /// <summary>
        /// Reconciles one owner's values for one environment. Example: stored values for templates
        /// A and B, posted {A: "x", C: "y"} with A stored as "w" gives an update for A, a delete
        /// for B because nothing was posted for it, and a create for C if the owner has a template
        /// C.
        /// </summary>
        void SyncTenantVariables<TOwner>(
            ISinglePartitionPrincipal principal,
            Dictionary<string, PropertyValueResource> postedVariableValues,
            List<TenantVariable> existingVariableValues,
            TOwner templateOwner,
            Tenant tenant,
            string environmentId) where TOwner : IHaveTemplates, IId
        {
            // Events are stamped with the space id of the Event partition; new rows take the
            // TenantVariable partition's id further down.
            string spaceId = spacePartition.GetSpaceId<Event>();
            var matching = existingVariableValues
                .Where(v => v.OwnerId == templateOwner.Id && v.EnvironmentId == environmentId).ToArray();

            var existingMap = matching.Select(existing =>
            {
                // When a stored value's template id is absent from the posted dictionary,
                // postedValue stays null, which SyncMap reads as a request to delete.
                postedVariableValues.TryGetValue(existing.VariableTemplateId, out var postedValue);
                return new SyncMap
                {
                    VariableTemplateId = existing.VariableTemplateId,
                    VariableTemplate = templateOwner.Templates.SingleOrDefault(t => t.Id == existing.VariableTemplateId),
                    PostedVariableValue = postedValue,
                    ExistingVariableValue = existing
                };
            });

            // Posted entries with no stored counterpart become create candidates; existingMap is a
            // lazy projection re-enumerated for each posted key here.
            var postedMap = postedVariableValues.Where(posted => existingMap.All(x => x.VariableTemplateId != posted.Key))
                .Select(posted => new SyncMap
                {
                    VariableTemplateId = posted.Key,
                    VariableTemplate = templateOwner.Templates.SingleOrDefault(t => t.Id == posted.Key),
                    PostedVariableValue = posted.Value,
                    ExistingVariableValue = null
                });

            // Materialising the combined list before writing keeps the enumeration independent of
            // the deletes, updates and inserts below.
            foreach (var reconciliation in existingMap.Concat(postedMap).ToArray())
            {
                if (reconciliation.ShouldDelete)
                {
                    // Each change is checked just before it is written, so a failure part way
                    // leaves changes from earlier iterations already issued.
                    CheckVariableEditPermission(principal, reconciliation, environmentId, tenant, templateOwner);

                    // Events are written with an all-permissions executor; the message changes
                    // depending on whether the template still exists, and the event is stored
                    // before the row is deleted.
                    eventStore.Store(
                        queryExecutor.AsUserWithAllPermissions(),
                        (reconciliation.VariableTemplate != null
                                ? Event.Build(EventCategory.Deleted, spaceId)
                                    .Append("Variable value for " + reconciliation.VariableTemplate.Name + " for ")
                                    .AppendReference(tenant.Name, tenant.Id)
                                    .Append(" was deleted")
                                : Event.Build(EventCategory.Deleted, spaceId)
                                    .Append("Variable value for " + reconciliation.VariableTemplateId + " for ")
                                    .AppendReference(tenant.Name, tenant.Id)
                                    .Append(" was deleted because the variable template has been deleted"))
                            .AlsoRelatesTo(templateOwner.Id)
                            .AlsoRelatesTo(reconciliation.ExistingVariableValue.Id)
                            .Build(),
                        reconciliation.ExistingVariableValue);
                    queryExecutor.Delete(reconciliation.ExistingVariableValue);
                }

                if (reconciliation.ShouldUpdate)
                {
                    CheckVariableEditPermission(principal, reconciliation, environmentId, tenant, templateOwner);

                    // RelatedDocumentId takes the posted plain Value only for certificate
                    // templates and is cleared otherwise, so switching a template away from
                    // certificate drops the link on the next update.
                    reconciliation.ExistingVariableValue.Value = reconciliation.PostedVariableValue.ToModel();
                    reconciliation.ExistingVariableValue.RelatedDocumentId = reconciliation.VariableTemplate.IsCertificate() ? reconciliation.PostedVariableValue.Value : null;

                    eventStore.Store(queryExecutor.AsUserWithAllPermissions(),
                        Event.Build(EventCategory.Modified, spaceId)
                            .Append("Variable value " + reconciliation.VariableTemplate.Name + " for ")
                            .AppendReference(tenant.Name, tenant.Id)
                            .Append(" was changed")
                            .AlsoRelatesTo(templateOwner.Id)
                            .AlsoRelatesTo(reconciliation.ExistingVariableValue.Id)
                            .Build(),
                        reconciliation.ExistingVariableValue);
                    // The Modified event is stored before the update is written, mirroring the
                    // delete path.
                    queryExecutor.Update(reconciliation.ExistingVariableValue);
                }

                if (reconciliation.ShouldCreate)
                {
                    CheckVariableEditPermission(principal, reconciliation, environmentId, tenant, templateOwner);

                    var model = reconciliation.PostedVariableValue;
                    // The new row takes its space id from the TenantVariable partition rather than
                    // the Event partition used for events.
                    var newValue = new TenantVariable(spacePartition.GetSpaceId<TenantVariable>())
                    {
                        EnvironmentId = environmentId,
                        OwnerId = templateOwner.Id,
                        TenantId = tenant.Id,
                        VariableTemplateId = reconciliation.VariableTemplateId,
                        Value = model.ToModel(),
                        RelatedDocumentId = reconciliation.VariableTemplate.IsCertificate() ? model.Value : null

                    };
                    // Insert runs before the Created event is built, and that event relates to
                    // newValue.Id.
                    queryExecutor.Insert(newValue);

                    eventStore.Store(queryExecutor.AsUserWithAllPermissions(),
                        Event.Build(EventCategory.Created, spaceId)
                            .Append("Variable value for " + reconciliation.VariableTemplate.Name + " for ")
                            .AppendReference(tenant.Name, tenant.Id)
                            .Append(" was created")
                            .AlsoRelatesTo(templateOwner.Id)
                            .AlsoRelatesTo(newValue.Id)
                            .Build(),
                        newValue);
                }
            }
        }

        /// <summary>
        /// Builds one tenant's view with three queries: stored values, connected projects, and the
        /// library sets those projects include. Projects are filtered by ProjectView, while every
        /// included library set is added.
        /// </summary>
        TenantVariableResource BuildResource(ISinglePartitionPrincipal principal, Tenant tenant)
        {
            var existingValues = queryExecutor.Query<TenantVariable>()
                .Where("[TenantId] = @tenantId")
                .Parameter("tenantId", tenant.Id)
                .ToList();
            var projects = queryExecutor.Query<Project>()
                .Where("[Id] IN @projectIds")
                .Parameter("projectIds", tenant.ProjectEnvironments.Keys)
                .ToList();
            var libraryVariableSetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
            // The same empty-id guard as in SyncLibraryVariables avoids calling Load with no ids.
            var libraryVariableSets = libraryVariableSetIds.Any() ? queryExecutor.Load<LibraryVariableSet>(libraryVariableSetIds) : new LibraryVariableSet[0];

            var resource = new TenantVariableResource
            {
                TenantId = tenant.Id,
                TenantName = tenant.Name,
                Links = LinkCollection.Self(UrlTemplate.Resolve(tenantRoutes.Variables, new { id = tenant.Id }))
                                      .Add("Tenant", UrlTemplate.Resolve(tenantRoutes.Get, new { id = tenant.Id }))
            };

            foreach (var project in projects)
            {
                if (principal.IsAuthorizedFor(Permission.ProjectView, project.Id, tenant.Id, "projectgroups-*"))
                {
                    var projectResource = GetProjectVariableResouce(principal, tenant, existingValues, project);
                    resource.ProjectVariables.Add(project.Id, projectResource);
                }
            }

            foreach (var libraryVariableSet in libraryVariableSets)
            {
                var libraryResource = GetLibraryVariableSetVariableResource(existingValues, libraryVariableSet);
                resource.LibraryVariables.Add(libraryVariableSet.Id, libraryResource);
            }

            return resource;
        }

        TenantVariableResource.Library GetLibraryVariableSetVariableResource(List<TenantVariable> existingValues, LibraryVariableSet libraryVariableSet)
        {
            // Library values are selected by owner id only; CreateTemplateValueDictionary then
            // keeps those with a null environment.
            var currentProjectValues = existingValues.Where(ev => ev.OwnerId == libraryVariableSet.Id).ToList();
            return new TenantVariableResource.Library(libraryVariableSet.Id)
            {
                LibraryVariableSetName = libraryVariableSet.Name,
                Templates = CastToResource(libraryVariableSet.Templates),
                Variables = CreateTemplateValueDictionary(libraryVariableSet.Templates, currentProjectValues, null),
                Links = new LinkCollection().Add("LibraryVariableSet", UrlTemplate.Resolve(libraryVariableSetRoutes.Get, new { id = libraryVariableSet.Id }))
            };
        }

        TenantVariableResource.Project GetProjectVariableResouce(ISinglePartitionPrincipal principal, Tenant tenant, List<TenantVariable> existingValues, Project project)
        {
            var currentProjectValues = existingValues.Where(ev => ev.OwnerId == project.Id).ToList();
            // The indexer is safe because projects were loaded from these same keys. An
            // environment appears only when both ProjectView and VariableView hold for it.
            var projectEnvironments = tenant.ProjectEnvironments[project.Id].Where(
                envId => principal.IsAuthorizedFor(Permission.ProjectView, project.Id, envId, tenant.Id, "projectgroups-*") &&
                         principal.IsAuthorizedFor(Permission.VariableView, envId, project.Id, tenant.Id));
            return new TenantVariableResource.Project(project.Id)
            {
                ProjectName = project.Name,
                Variables = projectEnvironments.ToDictionary(
                    environmentId => environmentId,
                    environmentId => CreateTemplateValueDictionary(project.Templates, currentProjectValues, environmentId)),
                Templates = CastToResource(project.Templates),
                Links = new LinkCollection().Add("Project", UrlTemplate.Resolve(projectRoutes.Get, new { id = project.Id }))
                    .Add("Logo", UrlTemplate.Resolve(projectRoutes.Logo, new { id = project.Id })),
            };
        }

        /// <summary>
        /// Each template parameter is converted one by one through the resource mapper into a new
        /// list.
        /// </summary>
        List<ActionTemplateParameterResource> CastToResource(IEnumerable<ActionTemplateParameter> templates)
        {
            return templates.Select(t => resourceMapper.ConvertTo<ActionTemplateParameterResource>(t)).ToList();
        }

        /// <summary>
        /// Maps each template to the first stored value with the same template id and environment;
        /// a null environmentId matches unscoped library values. Entries whose mapped value comes
        /// back null are dropped. Example: templates T1 and T2 with only T1 stored for env-1 gives
        /// {T1: value} for env-1.
        /// </summary>
        static Dictionary<string, PropertyValueResource> CreateTemplateValueDictionary(
            IList<ActionTemplateParameter> templates, IList<TenantVariable> variables, string environmentId)
        {
            return
                templates.Select(
                    template =>
                        new
                        {
                            templateId = template.Id,
                            templateValue =
                                PropertyValueMapping.ToResource(
                                    variables.FirstOrDefault(
                                        cpv =>
                                            cpv.VariableTemplateId == template.Id &&
                                            cpv.EnvironmentId == environmentId)?.Value)
                        }).Where(p => p.templateValue != null)
                    .ToDictionary(template => template.templateId, template => template.templateValue);
        }

        void CheckVariableEditPermission<TOwner>(ISinglePartitionPrincipal principal, SyncMap item, string environmentId, Tenant tenant, TOwner templateOwner) where TOwner : IHaveTemplates, IId
        {
            // Project edits are checked against environment, tenant and project together; the
            // environment is null for library owners, which take the other branch.
            var scopeIds = new List<string>(new[] { environmentId, tenant.Id });
            switch (templateOwner)
            {
                case Project project:
                    scopeIds.Add(templateOwner.Id);
                    principal.VerifyAuthorizedFor(Permission.VariableEdit, scopeIds.ToArray());
                    break;
                // Library edits need the broader check across every connected project and
                // environment, and owners of any other type get no check here.
                case LibraryVariableSet librarySet:
                    CheckCommonVariableEdit(principal, tenant, librarySet);
                    break;
            }
        }

        void CheckCommonVariableEdit(ISinglePartitionPrincipal principal, Tenant tenant, LibraryVariableSet libraryVariableSet)
        {
            // The project and environment id sets cover the whole tenant, so editing one common
            // variable requires edit rights everywhere the tenant is connected.
            var projectIds = new ReferenceCollection(tenant.ProjectEnvironments.Keys);
            var environmentIds = new ReferenceCollection(tenant.ProjectEnvironments
                .SelectMany(pe => pe.Value).Distinct().ToList());
            var isUnscoped = IsUnscoped(principal);
            // The cache is created fresh on each call, so nothing is reused between library edits
            // in the same save.
            var useCache = new Dictionary<Tuple<string, string, string, bool>, bool>();
            var tenantIds = new List<string>(new[] { tenant.Id });

            if (!VariablePermissions.CheckPermissions(Permission.VariableEdit, principal, projectIds, null, environmentIds,
                tenantIds, isUnscoped, useCache, libraryVariableSet))
            {
                throw new OctopusSecurityException(
                    $"You can't modify Common Variables because you don't have access to all projects and/or all environments this tenant is connected to.");
            }
        }

        /// <summary>
        /// True when any VariableEdit restriction takes the no-argument branch of For for both
        /// environment and role scope types.
        /// </summary>
        bool IsUnscoped(ISinglePartitionPrincipal principal)
        {
            return principal.GetRestrictions(Permission.VariableEdit)
                .Any(g => g.For(PermissionScopeType.Environment, () => true, _ => false) &&
                          g.For(PermissionScopeType.Role, () => true, _ => false));
        }

        /// <summary>
        /// Pairs one template id with its template, posted value and stored value so the three
        /// decisions below can be read off the combination.
        /// </summary>
        class SyncMap
        {
            public string VariableTemplateId { get; set; }

            public ActionTemplateParameter VariableTemplate { get; set; }

            public PropertyValueResource PostedVariableValue { get; set; }

            public TenantVariable ExistingVariableValue { get; set; }

            /// <summary>
            /// A stored value is deleted when its template is gone, whatever was posted, or when
            /// the posted value asks for removal.
            /// </summary>
            public bool ShouldDelete => HasExistingValue && (!HasVariableTemplate || DoesPostedValueIndicateDelete);
            public bool ShouldUpdate => HasExistingValue && HasVariableTemplate && DoesPostedValueHaveValue && IsPostedValueDifferentToExisting;
            /// <summary>
            /// Creation needs a template and a non-empty posted value, so posted keys for unknown
            /// templates are ignored.
            /// </summary>
            public bool ShouldCreate => !HasExistingValue && HasVariableTemplate && DoesPostedValueHaveValue;

            bool HasExistingValue => ExistingVariableValue != null;
            bool HasPostedValue => PostedVariableValue != null;
            bool HasVariableTemplate => VariableTemplate != null;
            /// <summary>
            /// A null posted value counts as delete; the two checks after it read
            /// PostedVariableValue only because the null test short-circuits first.
            /// </summary>
            bool DoesPostedValueIndicateDelete => PostedVariableValue == null || ShouldDeleteSensitiveValue || ShouldDeleteNonSensitiveValue;
            bool ShouldDeleteNonSensitiveValue => !PostedVariableValue.IsSensitive && string.IsNullOrEmpty(PostedVariableValue.Value);
            /// <summary>
            /// A sensitive value posted without a SensitiveValue present is read as a request to
            /// delete.
            /// </summary>
            bool ShouldDeleteSensitiveValue => PostedVariableValue.IsSensitive && !PostedVariableValue.SensitiveValue.HasValue;
            bool DoesPostedValueHaveValue => HasPostedValue && !string.IsNullOrEmpty(ValueForPostedValue);
            /// <summary>
            /// For a non-sensitive posted "b" against stored "a" this is true and an update
            /// follows; equal strings produce no write and no event.
            /// </summary>
            bool IsPostedValueDifferentToExisting => ValueForPostedValue != ExistingVariableValue.Value.Value;
            /// <summary>
            /// Non-sensitive values use Value, sensitive ones use SensitiveValue.NewValue; with no
            /// posted value, IsSensitive == false is false and the null-conditional chain yields
            /// null.
            /// </summary>
            string ValueForPostedValue => PostedVariableValue?.IsSensitive == false ? PostedVariableValue.Value : PostedVariableValue?.SensitiveValue.NewValue;
        }
    }
}
