/*
 * Pairs a restriction type with an initialiser delegate. The restrictions module registers
 * RestrictionType with the container and calls Initialize on each activated instance, so the
 * delegate can configure it.
 */
using System;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionRegistration<TRestriction, TModel> : IRestrictionRegistration
        where TRestriction : IRestriction<TModel>
        where TModel : class
    {
        readonly Action<TRestriction> initialise;

        public RestrictionRegistration(Action<TRestriction> initialise)
        {
            this.initialise = initialise;
        }

        public Type RestrictionType => typeof(TRestriction);

        public void Initialize(object restriction)
        {
            // An instance of any other type throws ArgumentException naming the expected and
            // received types, and the delegate is not run.
            if (restriction is TRestriction typedRestriction)
            {
                initialise.Invoke(typedRestriction);
            }
            else throw new ArgumentException($"Expected a {RestrictionType.Name} during restriction initialization, but received a {restriction.GetType()}", nameof(restriction));

        }
    }
}
