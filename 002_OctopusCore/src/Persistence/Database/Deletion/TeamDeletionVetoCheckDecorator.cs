/*
 * Rejects deletion of teams whose CanBeDeleted flag is false with
 * CannotDeleteReferencedResourceException, and only then delegates to the wrapped veto check.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class TeamDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<Team, string>
    {
        readonly IDocumentDeletionVetoCheck<Team, string> deletionVeto;

        public TeamDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<Team, string> deletionVeto)
        {
            this.deletionVeto = deletionVeto;
        }

        public async ValueTask EnsureCanBeDeleted(Team model, CancellationToken cancellationToken)
        {
            // This guard runs before the inner check, unlike the other decorators here, so
            // built-in teams never reach that check.
            if (!model.CanBeDeleted) throw new CannotDeleteReferencedResourceException(new[] { "The built-in teams cannot be deleted." });
            await deletionVeto.EnsureCanBeDeleted(model, cancellationToken);
        }
    }
}
