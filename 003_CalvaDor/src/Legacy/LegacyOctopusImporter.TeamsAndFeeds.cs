/*
 * Converts legacy source documents into teams and NuGet feeds inside a Raven document session. A
 * group becomes either the built-in administrators team loaded from the session or a new named
 * team, takes member ids from MapAll, and is stored with StoreMappedDocument.
 */
#pragma warning disable 612,618
namespace CalvaDor.Legacy
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using Platform.Diagnostics;
    using Platform.Documents.Model.NuGet;
    using Platform.Documents.Model.Users;
    using Platform.Model;
    using Platform.Util;
    using Raven.Client;

    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        void MapTeam(Document source, IDocumentSession session)
        {
            Team team;
            var t = source.BodyDynamic;
            // Only the group with this source id maps onto the administrators team.
            if (source.Reference.SourceId == "groups-administrators")
            {
                log.Info("Group " + t.Name + " is administrator: true");
                team = session.Load<Team>(Team.OctopusAdministratorsTeamId);
            }
            else
            {
                log.Info("Group " + t.Name + " is administrator: false");
                team = new Team(t.Name);
            }

            // The dynamic Users value must be a string array for this cast to succeed.
            team.MemberUserIds.AddRange(MapAll((string[]) t.Users));
            StoreMappedDocument(session, team, source);
        }

        static dynamic MapNuGetGroup(dynamic grp)
        {
            return grp.Name;
        }

        static bool DoesReferenceMatchType(DocumentReference m)
        {
            // A reference matches only when its destination id carries the users- prefix.
            return m.DestinationId.StartsWith("users-");
        }

        static string SelectDestinationId(DocumentReference r)
        {
            return r.DestinationId;
        }

        static bool NonNull(Document c)
        {
            return c != null;
        }

        static Feed MapNugetFeed(dynamic source)
        {
            var feed = new Feed(source.Name, source.FeedUri);
            // Username is set apart from the constructor, which takes only name and URI.
            feed.Username = source.Username;
            return feed;
        }

        static dynamic MapNuGetApiKey(dynamic f)
        {
            return f.Name;
        }
    }
}
