/*
 * Records of deleted spaces are managed through a custom system restriction in which system runner
 * access governs viewing the type, deleting the type or a record, and updating a record. Creating
 * a record instead needs SpaceDelete.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
        using System.Linq.Expressions;
        using Octopus.Core.Diagnostics;
        using Octopus.Core.Features.Spaces.MessageContracts;
        using Octopus.Core.Model;
        using Octopus.Core.Model.Spaces;
    using Octopus.Core.Model.Users;
    using Octopus.Core.RelationalStorage;
    using Octopus.Core.Resources;
    using Octopus.Core.Security;
    using Octopus.Core.Security.Restrictions;

    public class DeletedSpaceRestrictionDefinition : SystemDocumentRestrictionDefinition<DeletedSpace, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeletedSpace, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<DeletedSpaceRestriction>();
        }
    }

    /// <summary>
    /// Implements the restriction interface directly rather than extending a base class, so every
    /// check is written out here.
    /// </summary>
    public class DeletedSpaceRestriction : Octopus.Core.Security.Permissions.ISystemDocumentRestriction<DeletedSpace>
    {
        /// <summary>
        /// No per-document view filter is supplied.
        /// </summary>
        public Octopus.Core.Security.Permissions.IRestrictionFilter<DeletedSpace, ISystemPartitionPrincipal>?
            CanViewFilters => null;

        public Octopus.Core.Security.Permissions.RestrictionResult CanViewDocumentType(
            ISystemPartitionPrincipal principal)
        {
            return principal.HasSystemRunnerAccess();
        }

        /// <summary>
        /// Deleting the type as a whole also needs system runner access.
        /// </summary>
        public Octopus.Core.Security.Permissions.RestrictionResult CanDeleteDocumentType(
            ISystemPartitionPrincipal principal)
        {
            return principal.HasSystemRunnerAccess();
        }

        /// <summary>
        /// Allows every record, leaving the system-runner check in CanViewDocumentType as the only
        /// view gate in this class.
        /// </summary>
        public Octopus.Core.Security.Permissions.RestrictionResult CanView(
            DeletedSpace model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            return Octopus.Core.Security.Permissions.RestrictionResult.Allow();
        }

        public Octopus.Core.Security.Permissions.RestrictionResult CanDelete(
            DeletedSpace model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasSystemRunnerAccess();
        }

        public Octopus.Core.Security.Permissions.RestrictionResult CanUpdate(
            DeletedSpace model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasSystemRunnerAccess();
        }

        /// <summary>
        /// The one check not tied to system runner access: any principal with SpaceDelete may
        /// create a record.
        /// </summary>
        public Octopus.Core.Security.Permissions.RestrictionResult CanCreate(
            DeletedSpace model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasPermission(Permission.SpaceDelete);
        }
    }
}
