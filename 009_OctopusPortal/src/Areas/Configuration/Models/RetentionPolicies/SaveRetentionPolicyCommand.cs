/*
 * Writes the posted retention policy form onto either a new policy or the one loaded by Id. Each
 * setting becomes either keep forever or a RetentionPeriod.
 */
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.RetentionPolicies
{
    public class SaveRetentionPolicyCommand
    {
        private readonly IDocumentSession session;

        public SaveRetentionPolicyCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditRetentionPolicyViewModel model)
        {
            // Uses the same blank-id test as the view model's IsExisting.
            var policy = string.IsNullOrWhiteSpace(model.Id) ? new RetentionPolicy() : session.Load<RetentionPolicy>(model.Id);

            policy.Name = model.Name;
            // Only the tentacle setting keeps the unit picked on the form. For example, quantity 5
            // with Items gives RetentionPeriod(5, Items).
            policy.TentacleDeployments = model.TentacleKeepAll ? RetentionPeriod.KeepForever() : new RetentionPeriod(model.TentacleQuantity, model.TentacleUnit);
            // The release settings always use Days. For example, UndeployedQuantity 30 gives
            // RetentionPeriod(30, Days). With KeepAll set, the quantity is ignored.
            policy.UndeployedReleases = model.UndeployedKeepAll ? RetentionPeriod.KeepForever() : new RetentionPeriod(model.UndeployedQuantity, RetentionUnit.Days);
            policy.DeployedReleases = model.DeployedKeepAll ? RetentionPeriod.KeepForever() : new RetentionPeriod(model.DeployedQuantity, RetentionUnit.Days);

            // This method calls Store but not SaveChanges.
            session.Store(policy);
        }
    }
}
