/*
 * Lets the wrapped veto check run, then refuses deletion of any user role whose CanBeDeleted flag
 * is false by throwing DomainValidationException with a single failure.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class UserRoleDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<UserRole, string>
    {
        readonly IDocumentDeletionVetoCheck<UserRole, string> vetoCheck;
        public UserRoleDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<UserRole, string> vetoCheck)
        {
            this.vetoCheck = vetoCheck;
        }

        public async ValueTask EnsureCanBeDeleted(UserRole model, CancellationToken cancellationToken)
        {
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);
            // Because the inner check runs first, a built-in role that also fails that check
            // reports the inner error instead of this message.
            if (!model.CanBeDeleted)
            {
                {
                    var validationFailure = new ValidationFailure(string.Empty, "This built-in User Role can't be deleted.");
                    throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
                }
            }
        }
    }
}
