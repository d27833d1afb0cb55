/*
 * Specialises the composite registration to space-partition principals and also reports the scoped
 * permissions that apply. Typed copies of both registrations are kept here because the base class
 * stores them only as IRestrictionRegistration.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public class CompositeSpaceRegistration<TDocument> : CompositeRegistration<TDocument, ISpacePartitionPrincipal>, ISpaceRegistration
    where TDocument : class
{
    private readonly ISpaceRegistration leftRegistration;
    private readonly ISpaceRegistration rightRegistration;
    
    public CompositeSpaceRegistration(ISpaceRegistration leftRegistration, ISpaceRegistration rightRegistration, RestrictionCombinationOperator combinationOperator) 
        : base(leftRegistration, rightRegistration, combinationOperator)
    {
        this.leftRegistration = leftRegistration;
        this.rightRegistration = rightRegistration;
    }
    
    public IEnumerable<ScopedPermission> GetApplicableScopedPermissions()
    {
        // Left permissions come before right ones, and Concat keeps duplicates.
        return leftRegistration.GetApplicableScopedPermissions().Concat(rightRegistration.GetApplicableScopedPermissions());
    }
}
