/*
 * Audits edits to a user by yielding the base contributor's modified event for the new document,
 * plus a password-changed event only when the stored password hash differs between versions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events.Contributors
{
    public class UserEventContributor : DefaultEventContributor<User, UserId>
    {
        public override async IAsyncEnumerable<EventBuilder> Modified(User fromDocument, User toDocument, CancellationToken cancellationToken = default)
        {
            // The completed await only lets this method be an async iterator and adds no delay.
            await Task.CompletedTask;
            yield return this.ModifiedEvent(toDocument);

            if (fromDocument.PasswordHashed != toDocument.PasswordHashed)
            {
                yield return Event.Build(EventCategory.UserPasswordChanged)
                    .Append("User ")
                    .AppendReference(fromDocument.Username, fromDocument.Id)
                    .Append(" password was changed");
            }
        }
    }
}
