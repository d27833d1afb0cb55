using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Permissions
{
    /// <summary>
    /// A view filter for documents that live in a space partition: the principal is the one limited to that space.
    /// </summary>
    public interface ISpacePartitionRestrictionFilter<TModel> : IRestrictionFilter<TModel, ISpacePartitionPrincipal>
        where TModel : class
    {
    }
}
