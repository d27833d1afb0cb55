/*
 * After a lifecycle is mapped and before it is stored, passes the mapped model to
 * NotAllPhasesAreOptionalValidator. When validation fails, it vetoes the request with a bad
 * request carrying the validator's message.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class NotAllLifecyclePhasesAreOptionalRule : PersistenceRule<Lifecycle, LifecycleResource>
    {
        public override string Description => "Not all lifecycle phases are optional";

        protected override void AfterMapBeforeStore(Lifecycle model, LifecycleResource resource, ISpecialRuleContext context)
        {
            base.AfterMapBeforeStore(model, resource, context);

            // Checks the mapped model rather than the incoming resource.
            if (!NotAllPhasesAreOptionalValidator.Validate(model, out var errorMessage))
            {
                context.VetoResponse = ErrorResponse.BadRequest(errorMessage);
            }
        }
    }
}
