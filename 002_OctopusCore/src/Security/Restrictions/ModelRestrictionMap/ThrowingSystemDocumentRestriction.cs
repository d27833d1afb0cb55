/*
 * Stands in as a system document restriction that must never be evaluated. Every member throws
 * NotSupportedException: the view filter, the create, update and delete checks, and both
 * document-type checks. Any path that reaches it therefore fails at once instead of returning a
 * result.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    class ThrowingSystemDocumentRestriction<T> : SystemDocumentRestriction<T> where T : class
    {
        /// <summary>
        /// The throw happens inside the property getter, so even reading the filter fails, not just
        /// applying it.
        /// </summary>
        public override IRestrictionFilter<T, ISystemPartitionPrincipal> CanViewFilters
        {
            get
            {
                throw new NotSupportedException("This restriction should never have been called");
            }
        }

        public override RestrictionResult CanCreate(T model, ISystemPartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            throw new NotSupportedException("This restriction should never have been called");
        }

        public override RestrictionResult CanDelete(T model, ISystemPartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            throw new NotSupportedException("This restriction should never have been called");
        }

        public override RestrictionResult CanUpdate(T model, ISystemPartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            throw new NotSupportedException("This restriction should never have been called");
        }

        public override RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
        {
            throw new NotSupportedException("This restriction should never have been called");
        }

        public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
        {
            throw new NotSupportedException("This restriction should never have been called");
        }
    }
}
