/*
 * A rule that filters a list of resources given a special rule context.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IFilterListRule<TResource> : IRule
    {
        void Filter(IList<TResource> collection, ISpecialRuleContext context);
    }
}
