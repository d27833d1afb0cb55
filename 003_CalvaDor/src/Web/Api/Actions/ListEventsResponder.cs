/*
 * Serves a filtered, newest-first list of audit events from query-string parameters. The result is
 * either an Octopus JSON resource collection with pagination links or a CSV file download.
 * ExecuteRegistered parses the filters, runs an EventsQuery for one page, loads every user into
 * the users field, then hands off to AsCsv or AsOctopusJson. The JSON path maps each event through
 * CustomMapping, which reads that users dictionary, so the dictionary has to be filled before
 * AsOctopusJson runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;
using Octopus.Shared.Util;
using Nancy;
using Nevermore;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class ListEventsResponder : CustomQueryResponder<ListEventsResponder>
    {
        /// <summary>
        /// The CSV response is registered only by status code, while the JSON response below is
        /// registered with its typed collection body.
        /// </summary>
        static readonly StatusCodeRegistration csvResultRegistration = RegisterResponse(HttpStatusCode.OK);
        static readonly OctopusJsonRegistration<Data.Resources.ResourceCollection<EventResource>> resultRegistration = RegisterReturnedResponse<Data.Resources.ResourceCollection<EventResource>>(HttpStatusCode.OK);

        private readonly IOctopusRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;
        private readonly IResourceMapper resourceMapper;
        /// <summary>
        /// Filled on each call to ExecuteRegistered, keyed by user Id, and read later by
        /// CustomMapping; it stays null until ExecuteRegistered assigns it.
        /// </summary>
        private IDictionary<string, UserResource> users;

        public ListEventsResponder(IOctopusRelationalTransaction transaction, IResourceMapper resourceMapper, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.resourceMapper = resourceMapper;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // When a parameter is absent, the defaults are skip 0 and take Options.ItemsPerPage.
            var skip = QueryString("skip", 0);
            var user = QueryString("user", string.Empty); 
            var from = QueryStringDate("from");
            var to = QueryStringDate("to");
            var take = QueryString("take", Options.ItemsPerPage);
            // An absent fromAutoId or toAutoId becomes null and is passed to EventsQuery.For as
            // null.
            var fromAutoIdTyped = Request.Query.fromAutoId.HasValue ? (long?)Request.Query.fromAutoId : null;
            var toAutoIdTyped = Request.Query.toAutoId.HasValue ? (long?)Request.Query.toAutoId : null;

            // An absent asCsv stays null and is later treated as false, so JSON is the default
            // format.
            var files = Request.Query.asCsv.HasValue
                                    ? (bool?)Request.Query.asCsv
                                    : null;
            // Splits a comma-separated value, trims each entry and drops blank ones, so "a, ,b"
            // becomes ["a","b"]. An absent parameter gives an empty list, and the lists below
            // follow the same pattern.
            var regardingList = Request.Query.regarding.HasValue
                                    ?  ((string)Request.Query.regarding.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            // Filters blanks with string.IsNullOrWhiteSpace rather than the NotNullOrWhiteSpace
            // extension used by the other lists.
            var regardingAnyList = Request.Query.regardingAny.HasValue
                                    ? ((string)Request.Query.regardingAny.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .Where(n => !string.IsNullOrWhiteSpace(n))
                                        .ToList()
                                    : new List<string>();

            // Defaults to "true"; bool.Parse throws a FormatException for any text other than true
            // or false in any case, such as "yes".
            var internalData = bool.Parse(QueryString("internal", "true"));

            var users = Request.Query.users.HasValue
                                    ? ((string)Request.Query.users.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();
            // The single user parameter is appended to the users list, so user=X&users=Y filters
            // on [Y, X]; a repeated id is not removed.
            if (user != string.Empty)
                users.Add(user);

            var projects = Request.Query.projects.HasValue
                                    ? ((string)Request.Query.projects.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var environment = Request.Query.environments.HasValue
                                    ? ((string)Request.Query.environments.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var group = Request.Query.eventGroups.HasValue
                                    ? ((string)Request.Query.eventGroups.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var category = Request.Query.eventCategories.HasValue
                                    ? ((string)Request.Query.eventCategories.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var tenant = Request.Query.tenants.HasValue
                                    ? ((string)Request.Query.tenants.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var tag = Request.Query.tags.HasValue
                                    ? ((string)Request.Query.tags.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var documentTypes = Request.Query.documentTypes.HasValue
                                    ? ((string)Request.Query.documentTypes.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            var eventAgent = Request.Query.eventAgents.HasValue
                                    ? ((string)Request.Query.eventAgents.Value).Split(',')
                                        .Select(n => n.Trim())
                                        .NotNullOrWhiteSpace()
                                        .ToList()
                                    : new List<string>();

            // Arguments are positional, so their order here has to match the parameter order of
            // EventsQuery.For.
            var query = EventsQuery
                .For(transaction, internalData, regardingList, regardingAnyList, from, to, users, projects, environment, group, category, tag, tenant, documentTypes, fromAutoIdTyped, toAutoIdTyped, eventAgent);

            query.FilterModelsByIds((string)Request.Query.ids);


            // Occurred gives newest first, and Id breaks ties so the paging order is stable
            // between requests. For CSV the page size is int.MaxValue, so the export holds every
            // match after skip. total receives the full match count regardless of skip and take.
            var events = query
                .OrderByDescending("Occurred")
                .ThenByDescending("Id")
                .ToList(skip, files ?? false ? int.MaxValue : take, out var total);
            // The local users list shadows this field, so the this. prefix is needed here. Every
            // User row is read in the system context and mapped to a UserResource, whichever
            // format was asked for.
            this.users =  transaction.ForSystemContext().Query<Octopus.Core.Model.Users.User>().ToList().ToDictionary(k => k.Id, u => resourceMapper.ConvertTo<UserResource>(u));

            // Equivalent to files ?? false as used above: only an explicit true selects CSV.
            if (files.HasValue && files.Value)
                return AsCsv(events);

            return AsOctopusJson(events, total, skip, take, regardingList, user);
        }

        IResponseProvider AsCsv(IEnumerable<Core.Model.Events.Event> events)
        {
            // The download name is stamped with the current UTC time to the second, using the
            // yyyy_MM_dd__HH_mm_ss_UTC pattern.
            return csvResultRegistration.ResponseAsCsv(this, events).RequestFileToBeSavedAs($"Audit_export_{DateTime.UtcNow:yyyy_MM_dd__HH_mm_ss_UTC}.csv");
        }

        /// <summary>
        /// The Self link carries only regarding and user (with ids nulled), not the other filters.
        /// Template is the unresolved route template. Pagination builds page links from skip, take
        /// and total through the lambda, which receives each page's skip and take.
        /// </summary>
        IResponseProvider AsOctopusJson(IEnumerable<Core.Model.Events.Event> events, int total, int skip, int take, List<string> regarding, string user)
        {
            return resultRegistration
                .ReturnOctopusJson(
                    this,
                    Collection<EventResource>(events.ToList(),
                               take,
                               total,
                               LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { ids = (string)null, regarding = regarding, user }))
                                      .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), null))
                                      .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t), skip, take, total),
                               CustomMapping));
        }

        Core.Resources.EventResource CustomMapping(Core.Resources.EventResource e)
        {
            // Events whose UserId is not in the dictionary are returned unchanged.
            if (users.ContainsKey(e.UserId))
            {
                var user = users[e.UserId];
                // The event is flagged as a service account when the matched user is one.
                e.IsService = user.IsService;
                // The Avatar link is copied only when the user resource has one, so events keep
                // their own links otherwise.
                if (user.Links.ContainsKey("Avatar"))
                {
                    e.Links.Add("Avatar", user.Links["Avatar"]);
                }
            }
            return e;
        }
    }
}
