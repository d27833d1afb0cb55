/*
 * Turns an event's message into HTML in which referenced spans become anchor links. ToHtml asks
 * GetIndexes for cut points, which are a start and an end for each message reference, padded with
 * the message start and end. SplitAtBounds then cuts the message into fragments tagged with their
 * reference or with null. Each fragment is HTML-encoded and either appended as text or wrapped in
 * an anchor whose href GetReferencedDocumentLink builds from the prefix of the referenced document
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Events
{
    public class EventFormatter
    {
        /// <summary>
        /// Fallback href returned by GetReferencedDocumentLink when no key in DocumentToPathMap
        /// matches the id.
        /// </summary>
        public static string RouteLinkNotFound = "#/not-found";

        /// <summary>
        /// Joins a route segment and a document id into a hash-style route, e.g. ("projects",
        /// "Projects-1") gives #/projects/Projects-1.
        /// </summary>
        private static readonly Func<string, string, string> DocumentPathBuilder =
            (string path, string id) => "#/" + path + "/" + id;

        /// <summary>
        /// Keys are lower-case id prefixes including the hyphen, and they are matched against the
        /// lower-cased id. The hyphen keeps runbooks- from matching runbooksnapshots- or
        /// runbookruns- ids, and projects- from matching projectgroups- ids. Values pass the id
        /// through unchanged, so the route keeps its original case.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string>> DocumentToPathMap = new()
        {
            {
                "actiontemplates-",
                (string id) => DocumentPathBuilder("library/steptemplates", id)
            },
            {
                "deployments-",
                (string id) => DocumentPathBuilder("deployments", id)
            },
            {
                "environments-",
                (string id) => DocumentPathBuilder("environments", id)
            },
            {
                "feeds-",
                (string id) => DocumentPathBuilder("library/feeds", id)
            },
            {
                "libraryvariablesets-",
                (string id) => DocumentPathBuilder("library/variables", id)
            },
            {
                "lifecycles-",
                (string id) => DocumentPathBuilder("library/lifecycles", id)
            },
            {
                "machinepolicies-",
                (string id) => DocumentPathBuilder("environments/machinepolicies", id)
            },
            {
                "machines-",
                (string id) => DocumentPathBuilder("machines", id)
            },
            {
                "workers-",
                (string id) => DocumentPathBuilder("workers", id)
            },
            {
                "projects-",
                (string id) => DocumentPathBuilder("projects", id)
            },
            {
                "projectgroups-",
                (string id) => DocumentPathBuilder("projectgroups", id)
            },
            {
                "proxies-",
                (string id) => DocumentPathBuilder("environments/proxies", id)
            },
            {
                "releases-",
                (string id) => DocumentPathBuilder("releases", id)
            },
            {
                "servertasks-",
                (string id) => DocumentPathBuilder("tasks", id)
            },
            {
                "tagsets-",
                (string id) => DocumentPathBuilder("library/tagsets", id)
            },
            {
                "teams-",
                (string id) => DocumentPathBuilder("configuration/teams", id)
            },
            {
                "tenants-",
                (string id) => DocumentPathBuilder("tenants", id)
            },
            {
                "users-",
                (string id) => DocumentPathBuilder("configuration/users", id)
            },
            {
                "subscriptions-",
                (string id) => DocumentPathBuilder("configuration/subscriptions", id)
            },
            {
                "certificates-",
                (string id) => DocumentPathBuilder("library/certificates", id)
            },
            {
                "scopeduserroles-",
                (string id) => DocumentPathBuilder("scopeduserroles", id)
            },
            {
                "runbooks-",
                (string id) => DocumentPathBuilder("runbooks", id)
            },
            {
                "runbooksnapshots-",
                (string id) => DocumentPathBuilder("runbooksnapshots", id)
            },
            {
                "runbookruns-",
                (string id) => DocumentPathBuilder("runbookruns", id)
            },
        };

        /// <summary>
        /// Creates an HTML representation of the EventText and associated link references. This is
        /// idempotent and will generate the same output for the same input, every time.
        /// </summary>
        public static string ToHtml(Event @event, Func<string, string> htmlEncoder)
        {
            var builder = new StringBuilder();

            // Example: message "Deployed Foo to Bar" (19 chars) with one reference at index 9,
            // length 3, gives cuts (0,null),(9,ref),(12,null),(19,null). Those cuts produce the
            // fragments "Deployed ", a linked "Foo", and " to Bar".
            var indexes = GetIndexes(@event);
            // Aggregate is used only for its effect on builder. Every fragment, linked or not,
            // passes through htmlEncoder before it is appended.
            SplitAtBounds(@event.Message, indexes).Aggregate(builder, (m, x) =>
            {
                var link = x.Item2;
                var part = htmlEncoder(x.Item1);

                if (link == null)
                {
                    m.Append(part);
                }
                else
                {
                    // We are deliberately using single quotes here so we don't have to HTML encode
                    // the document ID. This is okay because the document ID should be VERY limited
                    // in terms of characters (e.g. it will not contain any naughty characters) and all
                    // the javascript logic for handling links uses single quotes.
                    m.AppendFormat("<a href='{0}'>{1}</a>",
                        GetReferencedDocumentLink(link.ReferencedDocumentId),
                        part);
                }

                return m;
            });
            return builder.ToString();
        }

        static List<Tuple<int, EventReference>> GetIndexes(Event @event)
        {
            // Each reference adds its start, tagged with the reference, and its end, tagged null,
            // so text up to the next start is plain. Cuts keep MessageReferences order without
            // sorting, so references must be ascending and non-overlapping for the Substring
            // lengths to be non-negative.
            var indexes = @event.MessageReferences.SelectMany(x => new[]
            {
                Tuple.Create(x.StartIndex, x),
                Tuple.Create<int, EventReference>(x.StartIndex + x.Length, null)
            }).ToList();

            AppendStartAndEnd(@event, indexes);

            return indexes;
        }

        static void AppendStartAndEnd(Event @event, IList<Tuple<int, EventReference>> cutIndexes)
        {
            // With no references nothing is added, and SplitAtBounds returns the whole message as
            // one plain fragment. Otherwise a null cut at 0 makes leading text appear, and one at
            // Message.Length makes trailing text appear.
            if (cutIndexes.Any())
            {
                if (cutIndexes[0].Item1 != 0)
                    cutIndexes.Insert(0, Tuple.Create<int, EventReference>(0, null));

                var messageLength = @event.Message.Length;
                if (cutIndexes[cutIndexes.Count - 1].Item1 != messageLength)
                    cutIndexes.Add(Tuple.Create<int, EventReference>(messageLength, null));
            }
        }

        /// <summary>
        /// Yields one fragment per pair of consecutive cuts, tagged with the earlier cut's
        /// reference. The last cut only closes the fragment before it.
        /// </summary>
        static IEnumerable<Tuple<string, EventReference>> SplitAtBounds(string text,
            IList<Tuple<int, EventReference>> cutIndexes)
        {
            // An empty cut list yields the whole text once. The loop below then runs zero times,
            // so nothing else is produced.
            if (!cutIndexes.Any())
                yield return Tuple.Create<string, EventReference>(text, null);

            Tuple<int, EventReference> prevNode = null;
            foreach (var indexNode in cutIndexes)
            {
                if (prevNode != null)
                {
                    var fragment = text.Substring(prevNode.Item1, indexNode.Item1 - prevNode.Item1);
                    yield return Tuple.Create(fragment, prevNode.Item2);
                }

                prevNode = indexNode;
            }
        }

        public static string GetReferencedDocumentLink(string referencedDocumentId)
        {
            // Only the id is lowered for matching: "Projects-1" becomes "projects-1", matches the
            // projects- key, and yields #/projects/Projects-1.
            var routeMapper =
                DocumentToPathMap.FirstOrDefault(m => referencedDocumentId.ToLower().StartsWith(m.Key)).Value;

            // No matching key leaves FirstOrDefault's default pair, whose Value is null, which
            // selects the fallback route.
            if (routeMapper == null) return RouteLinkNotFound;

            return routeMapper(referencedDocumentId);
        }
    }
}
