/*
 * After a project is stored, makes sure it owns a deployment process. When the project has no
 * DeploymentProcessId, a process is created in the current space, given an Id derived from the
 * project, inserted and linked back to the project. Projects that already reference a process are
 * left unchanged.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class DeploymentProcessWillBeCreatedRule : PersistenceRule<Project, ProjectResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public ISpacePartition SpacePartition { get; set; }

        public override string Description =>
            "This resource will have a deployment process associated with it. After creating the resource, you can check the links on the created resource for a link to retrieve the deployment process.";

        protected override void AfterStore(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            var existing = model;
            if (!string.IsNullOrWhiteSpace(existing.DeploymentProcessId))
            {
                return;
            }

            var process = new DeploymentProcess(SpacePartition.GetSpaceId<DeploymentProcess>())
            {
                OwnerId = existing.Id
            };

            // The Id comes from the owning project through GetDeploymentProcessIdForOwner and is
            // not left for the insert to assign.
            process.WithId(existing.GetDeploymentProcessIdForOwner());

            // The insert runs with all permissions instead of the caller's. DeploymentProcessId is
            // set only after the insert call returns.
            Transaction.AsUserWithAllPermissions().Insert(process);
            existing.DeploymentProcessId = process.Id;
        }
    }
}
