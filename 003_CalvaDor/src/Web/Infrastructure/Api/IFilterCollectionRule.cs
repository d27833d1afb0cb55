/*
 * A rule that filters a collection of resources using a special rule context.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IFilterCollectionRule<TResource>: IRule
    {
        void Filter(ICollection<TResource> collection, ISpecialRuleContext context);
    }
}
