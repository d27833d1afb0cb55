/*
 * Builds the retention policy edit model. CreateFrom copies either a stored policy or a new
 * default one into the flat form fields. Rebuild then attaches the units option list. Both paths
 * end in Rebuild, so any model returned here has Units set.
 */
using System.Web.Mvc;
using Octopus.Core.Model;
using Raven.Abstractions.Extensions;
using Raven.Client;


namespace Octopus.Portal.Areas.Configuration.Models.RetentionPolicies
{
    public class EditRetentionPolicyViewModelBuilder
    {
        private readonly IDocumentSession session;

        public EditRetentionPolicyViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditRetentionPolicyViewModel CreateFrom(string id)
        {
            // A blank or whitespace id gives a new RetentionPolicy. Its defaults fill the form,
            // and its Id is copied as well.
            var policy = string.IsNullOrWhiteSpace(id) ? new RetentionPolicy() : session.Load<RetentionPolicy>(id);
            var model = new EditRetentionPolicyViewModel();

            model.Name = policy.Name;
            model.Id = policy.Id;
            // The tentacle setting keeps its own unit. The two release settings copy only a
            // quantity, because the save command always stores them in days.
            model.TentacleKeepAll = policy.TentacleDeployments.ShouldKeepForever;
            model.TentacleQuantity = policy.TentacleDeployments.QuantityToKeep;
            model.TentacleUnit = policy.TentacleDeployments.Unit;
            model.UndeployedKeepAll = policy.UndeployedReleases.ShouldKeepForever;
            model.UndeployedQuantity = policy.UndeployedReleases.QuantityToKeep;
            model.DeployedKeepAll = policy.DeployedReleases.ShouldKeepForever;
            model.DeployedQuantity = policy.DeployedReleases.QuantityToKeep;
            
            // CreateFrom sets the data fields and Rebuild adds the option list.
            return Rebuild(model);
        }
        
        /// <summary>
        /// A Func cannot come from posted form values, so a model received from a form should go
        /// through this method before it is shown again.
        /// </summary>
        public EditRetentionPolicyViewModel Rebuild(EditRetentionPolicyViewModel model)
        {
            model.Units = () =>
            {
                // The values come from the enum's ToString, "Days" and "Items". The labels are the
                // lower-case texts shown.
                return new[]
                           {
                               new SelectListItem {Value = RetentionUnit.Days.ToString(), Text = "days"},
                               new SelectListItem {Value = RetentionUnit.Items.ToString(), Text = "items"},
                           };
            };

            return model;
        }
    }
}
