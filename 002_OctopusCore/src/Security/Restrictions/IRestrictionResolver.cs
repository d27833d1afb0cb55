/*
 * Finds restriction rules per model: a single-partition restriction for a given principal, or a
 * filter that spans all partitions.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public interface IRestrictionResolver
    {
        IRestriction<TModel, ISinglePartitionPrincipal> GetRestriction<TModel>(ISinglePartitionPrincipal principal) where TModel : class;
        IAllPartitionsFilter<TModel> GetAllPartitionsFilter<TModel>() where TModel : class;
    }
}
