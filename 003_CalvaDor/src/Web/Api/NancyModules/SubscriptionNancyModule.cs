/*
 * Registers space-scoped CRUD routes for subscriptions using the generic load, index, list-all,
 * create, modify and background-delete helpers. Only the paged index and the modify route attach
 * rules. The rest pass straight to their helper with just a description.
 */
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class SubscriptionNancyModule : OctopusNancyModule
    {
        public SubscriptionNancyModule() : base(RouteScoping.Space)
        {
            Get["/subscriptions/{id}"] = () =>
                this.Load<Subscription, SubscriptionResource>()
                    .WithDescription("Get a subscription");

            // Sorted by the string Name from nameof, with the default page size, partial-name
            // search, and a link template taken from the Index member of the subscription routes.
            Get["/subscriptions" ] = () =>
                this.Index<Subscription, SubscriptionResource>(nameof(Subscription.Name))
                    .WithDefaultItemsPerPage()
                    .WithRule(new SearchByPartialNameRule())
                    .WithDescription("Lists all of the subscriptions in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                    .WithLinkTemplate<IndexResponseDescriptor<Subscription,SubscriptionResource>, SubscriptionRoutes>(r => r.Index);

            // Unlike the spaces module, list-all here carries no partial-name search rule, only
            // the name sort key.
            Get["/subscriptions/all"] = () =>
                this.ListAll<Subscription, SubscriptionResource>(nameof(Subscription.Name))
                    .WithDescription("Lists all the subscriptions in the supplied Octopus Deploy Space.");

            Post["/subscriptions"] = () =>
                this.Create<Subscription, SubscriptionResource>()
                    .WithDescription("Creates a new subscription");

            // Modify is the only write route with a rule attached; create and delete take none.
            Put["/subscriptions/{id}"] = () =>
                this.Modify<Subscription, SubscriptionResource>()
                    .WithRule(new ResetTriggerLastProcessedTimeWhenFrequencyModifiedRule())
                    .WithDescription("Updates an existing subscription");

            // Deletion goes through the background delete helper, as scoped user role deletion
            // does.
            Delete["/subscriptions/{id}"] = () =>
                this.DeleteOnBackground<Subscription, SubscriptionResource>()
                    .WithDescription("Deletes an existing subscription.");
        }
    }
}
