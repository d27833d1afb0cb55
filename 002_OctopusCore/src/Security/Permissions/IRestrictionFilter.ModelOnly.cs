using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Permissions
{
    /// <summary>
    /// TModel is contravariant, so a filter for a base type can serve where a derived type is
    /// expected.
    /// </summary>
    public interface IRestrictionFilter<in TModel> where TModel : class
    {
        /// <summary>
        /// Returns a SQL condition that matches documents the user is permitted to view.
        /// For example, and "outer" join against a lookup table that matches the ID of
        /// an environment the user can view, with a "where" restriction that matches
        /// documents in the table with a non-null value.
        /// The SQL condition will be added to a query for the document type, so it can reference
        /// the document table.
        /// </summary>
        string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal);
        /// <summary>
        /// Checks a single loaded model, as opposed to the SQL condition above. The executor lets
        /// it query while deciding.
        /// </summary>
        RestrictionResult ShouldInclude(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor);
    }
}
