/*
 * Turns missing tenant variables, grouped by tenant, into API resources with one resource per
 * tenant, in the same order as the lookup's groups. CompileToResources builds the space routes
 * once and picks a summary form (tenant ids and links only) or a detailed form. The detailed form
 * loads all project owners referenced across every tenant in one store call. It then hands that
 * shared project list to the per-variable mapper, which links each variable to its project or
 * library variable set.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
	public class TenantMissingVariableCompiler : ITenantMissingVariableCompiler
	{
		/// <summary>
		/// Used only by the detailed path, which reads project owners to build their links.
		/// </summary>
		private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

		public TenantMissingVariableCompiler(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
		{
			this.projectDocumentStore = projectDocumentStore;
		}

		public TenantsMissingVariablesResource[] CompileToResources(SpaceId spaceId, ILookup<TenantId, EvaluatedTenantVariable> evaluatedTenantVariables, bool includeDetails)
		{
			var spaceRoutes = Route.Api.ForSpace(spaceId);
			
			if (!includeDetails)
			{
				return CompileMissingTenantVariablesWithoutDetails(spaceRoutes, evaluatedTenantVariables);
			}

			return CompileMissingTenantVariablesWithDetails(spaceRoutes, evaluatedTenantVariables);
		}

		/// <summary>
		/// Never reads the grouped variables, only the tenant keys, so no project lookup is needed
		/// here.
		/// </summary>
		TenantsMissingVariablesResource[] CompileMissingTenantVariablesWithoutDetails(SpaceScopedApiRoutes spaceRoutes, ILookup<TenantId, EvaluatedTenantVariable> evaluatedTenantVariables)
		{
			return evaluatedTenantVariables.Select(v => new TenantsMissingVariablesResource(v.Key)
			{
				Links =
				{
					["Tenant"] = UrlTemplate.Resolve(spaceRoutes.Tenants.Get, new {tenantId = v.Key}, false),
				}
			}).ToArray();
		}

		TenantsMissingVariablesResource[] CompileMissingTenantVariablesWithDetails(SpaceScopedApiRoutes spaceRoutes, ILookup<TenantId, EvaluatedTenantVariable> evaluatedTenantVariables)
		{
			// Flattens all tenants before Distinct, so a project owning variables for several
			// tenants is fetched once. For example, two tenants each missing a variable from the
			// same project, plus one library set variable, yield a single project id.
			var projectIds = evaluatedTenantVariables
				.SelectMany(variablesForTenant => variablesForTenant.ToList())
				.Where(v => v.IsProject)
				.Select(v => v.OwnerId)
				.Distinct().ToList();

			var ownerProjects = projectDocumentStore.GetMany(projectIds);

			return evaluatedTenantVariables.Select(t => MapToTenantVariablesResourceWithVariableDetails(spaceRoutes, t, ownerProjects)).ToArray();
		}

		TenantsMissingVariablesResource MapToTenantVariablesResourceWithVariableDetails(SpaceScopedApiRoutes spaceRoutes, IGrouping<TenantId, EvaluatedTenantVariable> tenantVariables, IReadOnlyList<Project> ownerProjects)
		{
			return new TenantsMissingVariablesResource(tenantVariables.Key)
			{
				MissingVariables = tenantVariables.Select(v => MissingVariableResourceMapper(spaceRoutes, v, ownerProjects)).ToArray(),
				Links =
				{
					["Tenant"] = UrlTemplate.Resolve(spaceRoutes.Tenants.Get, new {tenantId = tenantVariables.Key}, false),
				}
			};
		}

		MissingVariableResource MissingVariableResourceMapper(SpaceScopedApiRoutes spaceRoutes, EvaluatedTenantVariable model, IEnumerable<Project> ownerProjects)
		{
			var missingVariableResource = new MissingVariableResource
			{
				EnvironmentId = model.IsProject ? model.EnvironmentId : null,
				VariableTemplateId = model.MissingVariableTemplate.Id,
				VariableTemplateName = model.MissingVariableTemplate.Name,
				ProjectId = model.IsProject ? model.OwnerId : null,
				LibraryVariableSetId = model.IsProject ? null : model.OwnerId,
			};

			if (model.IsProject)
			{
				// Single throws unless exactly one loaded project has this owner id, so the owner
				// must be among those loaded from projectIds above.
				var ownerOpt = ownerProjects.Single(p => p.Id == model.OwnerId);
				// Builds the project link from the project's own space id rather than from the
				// shared space routes.
				var projectRoutes = Route.Api.ForSpace(ownerOpt.SpaceId).ForProject(ownerOpt.ToProjectPath());

				missingVariableResource.Links.Add("Project", projectRoutes.Get);
				missingVariableResource.Links.Add("Environment", UrlTemplate.Resolve(spaceRoutes.Environments.Get, new {environmentId = model.EnvironmentId}, false));
			}
			else
				missingVariableResource.Links.Add("LibraryVariableSet", UrlTemplate.Resolve(spaceRoutes.LibraryVariableSets.Get, new {librarySetId = model.OwnerId}, false));

			return missingVariableResource;
		}
	}
}
