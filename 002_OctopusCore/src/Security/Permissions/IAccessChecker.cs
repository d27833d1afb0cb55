/*
 * Answers access questions for one model type. It takes no principal, unlike IRestriction. It
 * gives per-partition view and delete checks for the whole type, per-document checks for view,
 * update, create and delete, and a filter expression for queries.
 */
using Octopus.Core.Spaces;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Permissions;

public interface IAccessChecker<TModel> where TModel : class
{
    IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanViewDocumentType();
    IEnumerable<(ISpacePartition Partition, RestrictionResult Result)> CanDeleteDocumentType();
    Expression<Func<TModel, bool>> GetQueryFilterExpression();
    RestrictionResult CanView(TModel model);
    RestrictionResult CanDelete(TModel model);
    RestrictionResult CanUpdate(TModel model);
    RestrictionResult CanCreate(TModel model);
}
