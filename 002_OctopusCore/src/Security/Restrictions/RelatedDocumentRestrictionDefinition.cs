/*
 * Base for related-document restriction definitions: it configures no restriction of its own and
 * returns the builder's no-restrictions result for every model type.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public abstract class RelatedDocumentRestrictionDefinition<TModel, TKey> : SystemDocumentRestrictionDefinition<TModel, TKey>
        where TModel : class, IId<TKey>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TModel, TKey> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
