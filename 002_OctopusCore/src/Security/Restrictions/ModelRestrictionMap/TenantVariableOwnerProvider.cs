/*
 * Picks one of two caller-supplied delegates by a tenant variable's owner type and returns that
 * delegate's result. Only the matching delegate runs, and any owner type other than Project or
 * LibraryVariableSet throws ArgumentOutOfRangeException naming OwnerType.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TenantVariableOwnerProvider
    {
        public T UsingProjectOwner<T>(TenantVariable variable, Func<T> whenOwnerIsProject, Func<T> whenOwnerIsLibraryVariableSet)
        {
            switch (variable.OwnerType)
            {
                case TenantVariableSetOwnerType.Project:
                    return whenOwnerIsProject();

                case TenantVariableSetOwnerType.LibraryVariableSet:
                    return whenOwnerIsLibraryVariableSet();

                default:
                    // Any value outside the two handled cases ends here instead of falling back to
                    // either delegate.
                    throw new ArgumentOutOfRangeException("OwnerType");
            }
        }
    }
}
