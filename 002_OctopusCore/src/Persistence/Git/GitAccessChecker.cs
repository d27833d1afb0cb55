/*
 * Adapts the database access rules for a document type to Git-backed persistence. The constructor
 * asks the query executor provider for one executor and takes its access checker. Most members
 * simply forward to that checker, so view, update, create and delete rules and the query filter
 * match the database ones. The virtual members let a subclass replace individual checks.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Persistence.Git;

public class GitAccessChecker<TDocument> : IGitAccessChecker<TDocument> where TDocument : class
{
    readonly IAccessChecker<TDocument> dbAccessChecker;

    public GitAccessChecker(IQueryExecutorProvider queryExecutorProvider)
    {
        // Resolved once here; every later call reuses this checker rather than asking the provider
        // again.
        dbAccessChecker = queryExecutorProvider.Get().GetAccessChecker<TDocument>();
    }

    public virtual IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanViewDocumentType() =>
        dbAccessChecker.CanViewDocumentType();

    public virtual IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanDeleteDocumentType()
        => throw new NotImplementedException("Deleting entities is not currently supported for Git persistence");

    public Expression<Func<TDocument, bool>> GetQueryFilterExpression() => dbAccessChecker.GetQueryFilterExpression();

    public RestrictionResult CanView(TDocument model) => dbAccessChecker.CanView(model);
    public virtual RestrictionResult CanDelete(TDocument model) => dbAccessChecker.CanDelete(model);
    public RestrictionResult CanUpdate(TDocument model) => dbAccessChecker.CanUpdate(model);
    public virtual RestrictionResult CanCreate(TDocument model) => dbAccessChecker.CanCreate(model);
}
