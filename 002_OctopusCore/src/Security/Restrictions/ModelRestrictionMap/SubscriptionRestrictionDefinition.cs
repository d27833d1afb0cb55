/*
 * Guards a space's subscriptions with one unscoped conventional rule that gives each operation its
 * own permission: SubscriptionView to read, SubscriptionEdit to change, SubscriptionCreate to add
 * and SubscriptionDelete to remove. No environment or tenant scoping applies.
 */
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SubscriptionRestrictionDefinition : SpaceDocumentRestrictionDefinition<Subscription, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Subscription, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.SubscriptionView)
                                                                          .Edit(Permission.SubscriptionEdit)
                                                                          .Create(Permission.SubscriptionCreate)
                                                                          .Delete(Permission.SubscriptionDelete),
                                                                       scoping => scoping.NotScoped());
        }
    }
}
