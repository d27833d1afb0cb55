/*
 * Checks that each team id in a SpaceResource's SpaceManagersTeams exists for the given space, and
 * returns false with a readable message when any is missing.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class SpaceResourceValidator
    {
        public static bool HasValidIds(SpaceResource resource, string spaceId, IOctopusRelationalStore store, out string errorMessage)
        {
            // Stays null whenever the method returns true.
            errorMessage = null;

            var namedIdsToCheck = resource.SpaceManagersTeams.Select(id => new NamedId { PropertyName = "SpaceManagersTeams", Id = id }).ToList();

            using (var db = store.BeginTransaction())
            {
                    // The formatter wraps each missing id in single quotes for the message; the
                    // transaction is only read from and is never committed.
                    var missingIds = IdExistenceChecker.GetMissingIdErrors(spaceId,
                                                                         namedIdsToCheck,
                                                                         db,
                                                                         namedId => $"'{namedId.Id}'");

                if (missingIds.Length != 0)
                {
                    // Humanize.Plural chooses Team or Teams from the count of missing ids, so a
                    // single missing id reads as one team.
                    errorMessage = $"The referenced Space Manager {Humanize.Plural("Team", missingIds.Length)} {missingIds.EnglishAnd()} do not exist.";
                    return false;
                }
            }

            return true;
        }
    }
}
