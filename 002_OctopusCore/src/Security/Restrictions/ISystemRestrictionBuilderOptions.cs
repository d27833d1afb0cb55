/*
 * The system-level counterpart to the space restriction options. TDocument needs only an id, not
 * IMayHaveSpace, conventional restrictions take no IScopeTo scoping step, and custom restrictions
 * are checked against an ISystemPartitionPrincipal.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public interface ISystemRestrictionBuilderOptions<TDocument, TKey> where TDocument : class, IId<TKey>
    {
        IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(
            Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions);

        IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>()
            where TRestriction : IRestriction<TDocument, ISystemPartitionPrincipal>;
    }
}
