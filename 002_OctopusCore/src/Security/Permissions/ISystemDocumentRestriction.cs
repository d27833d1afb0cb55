using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Permissions
{
    /// <summary>
    /// The restriction of a document type stored in the system partition.
    /// </summary>
    public interface ISystemDocumentRestriction<TModel> : IRestriction<TModel, ISystemPartitionPrincipal>
        where TModel : class
    {
    }
}
