/*
 * Counts documents system-wide or within one space. Each count takes an optional predicate
 * expression that defaults to null.
 */
using System;
using System.Linq.Expressions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Persistence;

public interface ICountDocuments<TDocument, TId> where TDocument : class, IId<TId>
{
    int SystemWideCount(Expression<Func<TDocument, bool>>? predicate = null);
    int SpaceWideCount(SpaceId spaceId, Expression<Func<TDocument, bool>>? predicate = null);
}
