/*
 * Declares how restrictions are added for space-scoped documents. One option is a conventional
 * restriction built from a conventions function plus an IScopeTo scoping function. The other is a
 * custom restriction type checked against an ISpacePartitionPrincipal. Both return a composer over
 * this same options interface, so further restrictions can follow.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public interface ISpaceRestrictionBuilderOptions<TDocument, TKey> where TDocument : class, IId<TKey>, IMayHaveSpace
    {
        IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(
            Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions,
            Func<IScopeTo<TDocument, TKey>, IScopeTo<TDocument, TKey>> scoping);

        IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>()
            where TRestriction : IRestriction<TDocument, ISpacePartitionPrincipal>;
    }
}
