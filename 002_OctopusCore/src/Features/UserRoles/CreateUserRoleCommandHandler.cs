/*
 * Creates a user role from a command. The space and system permission sets are each checked for
 * permissions that belong only to the other level, and each set is widened with the view
 * permissions it requires. A new id is then allocated, the role is stored and a
 * UserRoleCreatedEvent is published, and the stored role is mapped into the response. The checks
 * and the widening both skip a set that is null, so a null set reaches the UserRole constructor as
 * null.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using EnumerableExtensions = Octopus.CoreUtilities.Extensions.EnumerableExtensions;

namespace Octopus.Core.Features.UserRoles
{
    public class CreateUserRoleCommandHandler: IHandleCommand<CreateUserRoleCommand, CreateUserRoleResponse>
    {
        readonly IDocumentStore<UserRole, string> userRoleDocumentStore;
        readonly IMediator mediator;
        readonly ICreateUserRoleResourceFromUserRole userRoleResourceCreator;

        public CreateUserRoleCommandHandler(IDocumentStore<UserRole, string> userRoleDocumentStore,
            IMediator mediator,
            ICreateUserRoleResourceFromUserRole userRoleResourceCreator)
        {
            this.userRoleDocumentStore = userRoleDocumentStore;
            this.mediator = mediator;
            this.userRoleResourceCreator = userRoleResourceCreator;
        }

        public async Task<CreateUserRoleResponse> Handle(CreateUserRoleCommand command, CancellationToken cancellationToken)
        {
            // The checks run on the sets as sent; the next step replaces them on the command, so
            // the role below is built from the widened sets.
            AssertValidPermissions(command);

            EnsureMatchingViewPermissionsArePresent(command);

            // The description passes through TrimAndVerifyLengthLessThan with a limit of 10 * 1024
            // = 10240.
            var userRole = new UserRole((await userRoleDocumentStore.AllocateId(cancellationToken)).ToUserRoleId(), command.Name, command.Description.TrimAndVerifyLengthLessThan(10 * 1024), spacePermissions: command.GrantedSpacePermissions, systemPermissions: command.GrantedSystemPermissions);
            await userRoleDocumentStore.Add(userRole, cancellationToken);

            // The event is published only after Add has completed, so it carries the id of a role
            // already added to the store.
            await mediator.Publish(new UserRoleCreatedEvent(userRole.Id), cancellationToken);

            return new CreateUserRoleResponse(userRoleResourceCreator.Create(userRole));
        }

        private static void AssertValidPermissions(CreateUserRoleCommand command)
        {
            if (command.GrantedSpacePermissions != null)
                AssertNoSystemOnlyPermissions(command.GrantedSpacePermissions);

            if (command.GrantedSystemPermissions != null)
                AssertNoSpaceOnlyPermissions(command.GrantedSystemPermissions);
        }
        
        static void AssertNoSystemOnlyPermissions(System.Collections.Generic.IEnumerable<Permission> permissions)
        {
            // Collects every permission for which AppliesAtSystemLevelOnly is true; a space set
            // holding two such permissions A and B ends in the message "...not valid Space
            // permissions: A, B."
            var system = permissions.Where(p => p.AppliesAtSystemLevelOnly()).ToArray();
            if (EnumerableExtensions.None(system))
                return;

            throw new Model.Exceptions.DomainException("The following are not valid Space permissions: " + string.Join(", ", system) + ".");
        }

        static void AssertNoSpaceOnlyPermissions(System.Collections.Generic.IEnumerable<Permission> permissions)
        {
            // The system set rejects permissions for which CanApplyAtSystemLevel is false, which
            // is a different test from the space-set check above.
            var space = permissions.Where(p => !p.CanApplyAtSystemLevel()).ToArray();
            if (EnumerableExtensions.None(space))
                return;

           throw new Model.Exceptions.DomainException("The following are not valid System permissions: " + string.Join(", ", space) + ".");
        }
       
        /// <summary>
        /// Each non-null set on the command is replaced with the result of
        /// WithRequiredViewPermissions, so the command object itself is changed.
        /// </summary>
        private static void EnsureMatchingViewPermissionsArePresent(CreateUserRoleCommand command)
        {
            if (command.GrantedSpacePermissions != null)
            {
                command.GrantedSpacePermissions = command.GrantedSpacePermissions.WithRequiredViewPermissions();
            }

            if (command.GrantedSystemPermissions != null)
            {
                command.GrantedSystemPermissions = command.GrantedSystemPermissions.WithRequiredViewPermissions();
            }
        }
    }
}
