/*
 * After a release is committed, notifies the lifecycle evaluator and raises a release-created
 * domain event, both attributed to the request's principal.
 */
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseCreationEventWillFire : PersistenceRule<Release, ReleaseResource>
    {
        public ILifecycleEvaluator LifecycleEvaluator { get; set; }
        public IDomainEventService DomainEventService { get; set; }

        public override string Description => "";

        protected override void AfterCommit(Release model, ReleaseResource resource, ISpecialRuleContext context)
        {
            // The principal is cast to IOctopusPrincipal for both calls, so the context must carry
            // that type or the cast throws.
            LifecycleEvaluator.NotifyReleaseCreated(model.Id, ((IOctopusPrincipal)context.Principal).Id);
            DomainEventService.RaiseReleaseCreatedEvent(model, (IOctopusPrincipal)context.Principal);
        }
    }
}
