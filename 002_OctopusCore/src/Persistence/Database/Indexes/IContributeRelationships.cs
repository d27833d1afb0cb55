/*
 * A component registers its relationships on an IHaveRelationships.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes;

/// <summary>
/// RefineAfterEnumeration filters in memory over an IEnumerable. RefineBeforeEnumeration shapes an
/// IQueryable before it runs.
/// </summary>
public delegate IEnumerable<TCascade> RefineAfterEnumeration<in TDeleted, TCascade>(TDeleted from, IEnumerable<TCascade> query);

public delegate IQueryable<TCascade> RefineBeforeEnumeration<in TDeleted, TCascade>(TDeleted from, IQueryable<TCascade> query);

public interface IContributeRelationships
{
    void ContributeRelationships(IHaveRelationships relationships);
}
