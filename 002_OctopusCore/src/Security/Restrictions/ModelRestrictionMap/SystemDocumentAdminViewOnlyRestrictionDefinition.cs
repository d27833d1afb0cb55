/*
 * Shared base for system documents that only holders of AdministerSystem may read and that only
 * the system may edit, create or delete; subclasses just supply the document and key types.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public abstract class SystemDocumentAdminViewOnlyRestrictionDefinition<TDocument, TKey> : SystemDocumentRestrictionDefinition<TDocument, TKey>
        where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TDocument, TKey> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions.View(Permission.AdministerSystem).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete());
        }

        /// <summary>
        /// Protected and empty, so only derived definitions construct it.
        /// </summary>
        protected SystemDocumentAdminViewOnlyRestrictionDefinition()
        {
        }
    }


}
