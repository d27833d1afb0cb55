/*
 * Rule that receives a mutable list of resource-and-model pairs plus the rule context and returns
 * nothing, so any filtering acts on that list.
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IFilterListRule<TResource, TModel> : IRule
    {
        void Filter(IList<Tuple<TResource, TModel>> collection, ISpecialRuleContext context);
    }
}
