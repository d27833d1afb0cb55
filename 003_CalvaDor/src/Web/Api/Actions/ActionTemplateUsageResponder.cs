using System;
using System.Data;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Core.Variables;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor;
using CalvaDor.Web;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.Parsing;
using CalvaDor.Web.Routes.Api;
using WebProjectRoutes = CalvaDor.Web.Routes.Web.ProjectRoutes;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// Lists every unfrozen deployment step action that references the requested action template,
    /// limited to processes the caller may view.
    /// </summary>
    public class ActionTemplateUsageResponder : CustomActionWithIdResponder<ActionTemplateUsageResponder>
    {
        /// <summary>
        /// The response is always an array, and it is empty when nothing refers to the template or
        /// nothing is visible to the caller.
        /// </summary>
        static readonly OctopusJsonRegistration<ActionTemplateUsageResource[]> resourceResponse = RegisterReturnedResponse<ActionTemplateUsageResource[]>(HttpStatusCode.OK);

        readonly IOctopusRelationalStore store;
        readonly ProjectRoutes apiProjectRoutes;
        readonly DeploymentProcessRoutes deploymentProcessRoutes;
        readonly WebProjectRoutes webProjectRoutes;
        readonly IFullTableCache tableCache;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public ActionTemplateUsageResponder(
            IOctopusRelationalStore store,
            ProjectRoutes apiProjectRoutes,
            DeploymentProcessRoutes deploymentProcessRoutes,
            WebProjectRoutes webProjectRoutes,
            IFullTableCache tableCache,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.apiProjectRoutes = apiProjectRoutes;
            this.deploymentProcessRoutes = deploymentProcessRoutes;
            this.webProjectRoutes = webProjectRoutes;
            this.tableCache = tableCache;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }
        
        /// <summary>
        /// No permission is needed for the route itself, because access is checked per deployment
        /// process below, by owner.
        /// </summary>
        protected override Core.Resources.Permission ActionLevelPermission => Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            ActionTemplateUsageResource[] usageResources;
            
            // The process query and the project lookup share one transaction so they read a
            // consistent view of the data.
            using (var transaction = store.BeginTransaction())
            {
                // Fails the request when the template id does not exist, rather than returning an
                // empty usage list.
                var template = transaction.LoadRequired<ActionTemplate>(id);

                // Query the database to find any processes that have a property with a value matching the action template. This is architecturally precarious
                // because it tightly couples the database schema to action templates. It's also precarious because it doesn't cover for a number of special
                // variable name/value pairs that match the scheme, but aren't actually using the database action template. The action template usage calculation
                // is also not transparent, and the results can be quite surprising (especially when deployment process snapshots) are in use.
                //
                // Ideally we would move action template specific updates into the OctopusMigrator class, which would allow the database schema to evolve as
                // `ActionTemplate`, `ActionTemplateParameter`, `ActionTile` and `ActionTileParameter` evolve. This would also allow us implement a better
                // usage scheme, though would still be lacking any transparency. Ultimately, we should standardise on some method of usage tracking, then
                // introduce a way for users to verify this usage tracking information (which may main cloning a project, then performing a dry run against
                // a number of licensed tenants to work out which tenants would be part of the release - i.e. a kind of migration report).
                //
                // At the end of the day, the data is partitioned, and when we query for processes, we don't necessarily know what partitions we will need permissions
                // for. We'll query all candidate processes, then filter afterwards, allowing only those processes with the correct partition-level permissions.
                //
                // Worst case, we will still have a number of potentially candidate processes that don't actually use the action template (see notes above). In this
                // case, we have to pay the IO cost of loading the deployment process (and possibly the process snapshot), which may be very expensive in memory!
                // We try to reduce this by querying only the processes that are not frozen and whose related documents mention the action template. Because these
                // are raw deployment processes (and not snapshots), they can be quite small (several orders of magnitude less than the deployment process snapshots).
                // This does still mean we will bring back the values into memory (double the cost because we'll use Nevermore to deserialise them into a DeploymentProcess),
                // but it's much better than pulling every DeploymentProcess (and often snapshot) in, as was the previous case.
                var deploymentProcesses = transaction
                    .Query<DeploymentProcess>()
                    .Where("IsFrozen = 0 AND [RelatedDocumentIds] LIKE @id")
                    .LikePipedParameter("id", template.Id)
                    .Stream();
                // Projects are keyed by id so each process owner can be looked up. Processes whose
                // owner is missing from this cache are dropped by the ContainsKey filter below
                // instead of throwing on the indexer.
                var projects = tableCache.ForReadingOnly.Get<Project>(transaction).ToDictionary(p => p.Id);

                // The LIKE match can return processes that do not really use the template, so the
                // permission filter and the exact property match below narrow the set. Both run in
                // memory as the rows stream in.
                usageResources = deploymentProcesses
                    // Select only the deployment processes we have permission for
                    .Where(deploymentProcess => singlePartitionPrincipal.IsAuthorizedFor(Core.Resources.Permission.ProcessView, deploymentProcess.OwnerId))
                    // Select the steps, actions, and properties to produce:
                    //
                    // Deployment process   Step    Action    Property
                    // ------------------   ----    ------    --------
                    // A                    S1      A1        P1
                    // A                    S1      A1        P2
                    // A                    S1      A1        P3
                    // A                    S1      A2        P1
                    // A                    S1      A2        P2
                    // A                    S1      A2        P3
                    // A                    S2      A1        P1
                    // A                    S2      A1        P2
                    // A                    S2      A1        P3
                    // B                    S4      A5        P1
                    // B                    S4      A5        P2
                    // B                    S4      A5        P3
                    // B                    S4      A6        P1
                    // B                    S4      A6        P2
                    // B                    S4      A6        P3
                    // B                    S7      A8        P1
                    // B                    S7      A8        P2
                    // B                    S7      A8        P3
                    .SelectMany(deploymentProcess => deploymentProcess.Steps
                        .SelectMany(step => step.Actions
                            .SelectMany(action => action.Properties, (action, property) => new { action, property })
                            // Where the property represents an action template, and the value is then value that matches this action template
                            .Where(a => a.property.Key == SpecialVariables.Action.Template.Id
                                && a.property.Value.Value != null 
                                && a.property.Value.Value == template.Id)
                            .Where(a => projects.ContainsKey(deploymentProcess.OwnerId))
                            .Select(a => new {deploymentProcess, step, a.action, a.property, project = projects[deploymentProcess.OwnerId]})
                        ))
                    .Select(a => new ActionTemplateUsageResource
                    {
                        ActionTemplateId = a.property.Value.Value,
                        DeploymentProcessId = a.deploymentProcess.Id,
                        Version = a.action.Properties["Octopus.Action.Template.Version"].Value,
                        ActionId = a.action.Id,
                        ActionName = a.action.Name,
                        StepId = a.step.Id,
                        StepName = a.step.Name,
                        ProjectId = a.project.Id,
                        ProjectName = a.project.Name,
                        ProjectSlug = a.project.Slug
                    })
                    .ToArray();
            }

            // Links need only the ids already copied into each resource, so they are built after
            // the transaction has closed.
            foreach (var usage in usageResources)
            {
                usage.Links = (new LinkCollection())
                    .Add("Project", (Href)UrlTemplate.Resolve(apiProjectRoutes.Get, new { projectId = usage.ProjectId }))
                    .Add("DeploymentProcess", (Href)UrlTemplate.Resolve(deploymentProcessRoutes.Get, new { deploymentProcessId = usage.DeploymentProcessId }))
                    .Add("Web", (Href)UrlTemplate.Resolve(webProjectRoutes.Show, new { projectId = usage.ProjectId }));
            }
            
            // Returned as 200 even when the array is empty.
            return resourceResponse.ReturnOctopusJson(this, usageResources);
        }
    }
}
