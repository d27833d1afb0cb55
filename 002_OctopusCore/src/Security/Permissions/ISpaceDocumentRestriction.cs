using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Permissions
{
    /// <summary>
    /// The restriction of a document type stored in a space partition.
    /// </summary>
    public interface ISpaceDocumentRestriction<TModel> : IRestriction<TModel, ISpacePartitionPrincipal>
        where TModel : class
    {
    }
}
