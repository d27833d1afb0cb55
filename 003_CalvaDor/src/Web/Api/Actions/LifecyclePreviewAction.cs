/*
 * Returns a lifecycle as read-only JSON, with its phases replaced by the view the model builds
 * against the current deployment environments.
 */
using System.Linq;
using Nancy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Octopus.Core.RelationalStorage;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class LifecyclePreviewAction : CustomActionWithIdResponder<LifecyclePreviewAction>
    {
        static readonly OctopusJsonRegistration<LifecycleResource> lifecycleRegistration = RegisterReturnedResponse<LifecycleResource>(HttpStatusCode.OK);
        readonly IOctopusRelationalStore octopusStore;
        readonly IOctopusRelationalTransaction transaction;

        protected override Permission ActionLevelPermission => Permission.None;

        public LifecyclePreviewAction(IOctopusRelationalStore octopusStore, IOctopusRelationalTransaction transaction)
        {
            this.octopusStore = octopusStore;
            this.transaction = transaction;
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The lifecycle is loaded through the request transaction, which is the same one
            // handed to the environment cache below.
            var model = transaction.LoadRequired<Lifecycle>(id);
            // Environments come from the full-table cache, read-only and given the request
            // transaction, rather than from a new query.
            var environments = octopusStore.FullTableCache.ForReadingOnly.Get<DeploymentEnvironment>(transaction);
            var resource = ResourceMapper.ConvertTo<LifecycleResource>(model, ResourceMapperMode.ReadOnly);
            // The phases mapped from the stored model are cleared first. The response then holds
            // only the phases from BuildPhaseView, each converted to a PhaseResource, rather than
            // both lists.
            resource.Phases.Clear();
            resource.Phases.AddRange(model.BuildPhaseView(environments).Select(l => ResourceMapper.ConvertTo<PhaseResource>(l, ResourceMapperMode.ReadOnly)));
            return lifecycleRegistration.ReturnOctopusJson(this, resource);
        }
    }
}
