using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Permissions
{
    /// <summary>
    /// A view filter for documents that live in the system partition.
    /// </summary>
    public interface ISystemPartitionRestrictionFilter<TModel> : IRestrictionFilter<TModel, ISystemPartitionPrincipal>
        where TModel : class
    {
    }
}
