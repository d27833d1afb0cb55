/*
 * Fixes the composite registration to system-partition principals; all behaviour, including the
 * AND or OR choice, comes from the base class.
 */
using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Restrictions;

public class CompositeSystemRegistration<TDocument> : CompositeRegistration<TDocument, ISystemPartitionPrincipal>
    where TDocument : class
{
    public CompositeSystemRegistration(IRestrictionRegistration leftRegistration, IRestrictionRegistration rightRegistration, RestrictionCombinationOperator combinationOperator) 
        : base(leftRegistration, rightRegistration, combinationOperator)
    {
    }
}
