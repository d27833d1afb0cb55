/*
 * Returns every defect recorded on one release as a single unpaged collection: the id parameter is
 * checked, the release is loaded, and its defect list is wrapped with self and template links.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListDefectsResponder : CustomQueryResponder<ListDefectsResponder>
    {
        readonly IRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;
        
        public ListDefectsResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }
        
        protected override Permission ActionLevelPermission => Permission.None;
        protected override IResponseProvider ExecuteRegistered()
        {
            // A missing or blank id returns the bad-request response registered for the parameter,
            // before anything is loaded.
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id))
                return idParameter.BadRequestRegistration().Response();
            
            // A release whose defect list is null yields an empty collection rather than a null
            // one.
            var defectsCollection = transaction.Load<Release>(id).ReleaseDefects ?? new List<Defect>();
            var defects = defectsCollection.ToList();
            
            // Passing int.MaxValue as the page size and the list count as the total puts every
            // defect in one page, and no pagination links are added.
            return resultRegistration.ReturnOctopusJson(this,
                Collection<DefectResource>(defects, int.MaxValue, defectsCollection.Count, LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null)).Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null))));
        }
        
        /// <summary>
        /// Registered as required; its value is used as the id of the release to load.
        /// </summary>
        private static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the defect", true);

        private static readonly OctopusJsonRegistration<ResourceCollection<DefectResource>> resultRegistration = RegisterReturnedResponse<ResourceCollection<DefectResource>>(HttpStatusCode.OK);
    }
}
