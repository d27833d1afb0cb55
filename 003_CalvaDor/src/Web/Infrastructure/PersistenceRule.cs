/*
 * A typed base for persistence rules. The public hooks take objects, check the runtime types and
 * forward matching values to protected virtual typed overloads. Those overloads do nothing unless
 * a rule overrides them. A rule is therefore skipped, without error, for models or resources of
 * other types.
 */
using System.Data.Common;
using Nevermore;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure
{
    public abstract class PersistenceRule<TModel, TResource> : IPersistenceRule
    {
        public abstract string Description { get; }

        protected virtual void BeforeMap(TModel model, TResource resource, ISpecialRuleContext context)
        {
        }

        protected virtual void AfterMapBeforeStore(TModel model, TResource resource, ISpecialRuleContext context)
        {
        }

        protected virtual void AfterStore(TModel model, TResource resource, ISpecialRuleContext context)
        {
        }

        protected virtual void AfterCommit(TModel model, TResource resource, ISpecialRuleContext context)
        {
        }

        /// <summary>
        /// BeforeMap lets a null model through to the typed overload, whereas the other three hooks
        /// skip a null model, because a null value fails the "is TModel" test.
        /// </summary>
        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
            if ((model != null && !(model is TModel)) ||
                (resource != null && !(resource is TResource)))
                return;

            BeforeMap((TModel) model, (TResource) resource, context);
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            // A null resource passes the check in every hook and reaches the typed overload.
            if (!(model is TModel) ||
                (resource != null && !(resource is TResource)))
                return;

            AfterMapBeforeStore((TModel) model, (TResource) resource, context);
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
            if (!(model is TModel) ||
                (resource != null && !(resource is TResource)))
                return;

            AfterStore((TModel) model, (TResource) resource, context);
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
            if (!(model is TModel) ||
                (resource != null && !(resource is TResource)))
                return;

            AfterCommit((TModel) model, (TResource) resource, context);
        }
    }
}
