/*
 * Registers the space-scoped HTTP routes for worker pools: list, load, paged index, summary, the
 * workers of a pool, reordering, create, modify and background delete. Each route is a lambda
 * built by a fluent chain on OctopusNancyModule helpers. The helper picks the handler, and the
 * chain then attaches the API description, rules and link template. Create and modify share the
 * single-default-pool rule, while the other default-pool rules are split between modify and
 * delete.
 */
using System;
using Nancy;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class WorkerPoolsNancyModule : OctopusNancyModule
    {
        public WorkerPoolsNancyModule() : base(RouteScoping.Space)
        {
            // This list is unpaged, and its sort key is passed as a property name through nameof,
            // so it stays tied to WorkerPool.SortOrder. Nancy ranks literal segments above
            // captures, so /workerpools/all and /workerpools/summary do not reach the {id} route.
            Get["/workerpools/all"] =
                _ =>
                    this.ListAll<WorkerPool, WorkerPoolResource>(nameof(WorkerPool.SortOrder))
                    .WithIdFilterRule()
                    .WithDescription(
                        "Lists the name and ID of all of the worker pools in the supplied Octopus Deploy Space. The results will be sorted by the `SortOrder` field on each pool.");

            Get["/workerpools/{id}"] =
                _ =>
                    this.Load<WorkerPool, WorkerPoolResource>()
                    .WithDescription(
                        "Gets a single worker pool by ID.");

            // This is the paged counterpart of /all, with page size and partial name search rules
            // added, and it is linked as the Index template.
            Get["/workerpools"] =
                _ =>
                    this.Index<WorkerPool, WorkerPoolResource>(nameof(WorkerPool.SortOrder), false)
                    .WithDescription(
                        "Lists all of the worker pools in the supplied Octopus Deploy Space. The results will be sorted by the `SortOrder` field on each environment.")
                    .WithItemsPerPage()
                    .WithRule(new SearchByPartialNameRule())
                    .WithLinkTemplate(r => r.Index);

            Get["/workerpools/summary"] =
                _ =>
                    this.CustomQuery<WorkerPoolResource, Actions.Infrastructure.Summary.WorkerPoolsSummaryResponder>()
                    .WithDescription("Lists all worker pools, including a summary of machine information")
                    .WithEventDataVersionCacheRule()
                    .WithLinkTemplate(r => r.Summary);

            // Sets 20 as the page size, while the index route calls WithItemsPerPage with no
            // argument.
            Get["/workerpools/{id}/workers"] =
                _ =>
                    this.CustomQuery<WorkerResource, Actions.WorkerPoolsWorkersResponder>()
                    .WithDescription(
                        "Lists all of the machines that belong to the given worker pool.")
                    .WithItemsPerPage(20)
                    .WithLinkTemplate(r => r.GetMachines);

            // According to its description, the body is an array of every worker pool ID, and the
            // order of that array becomes the sort order.
            Put["/workerpools/sortorder"] =
                _ =>
                    this.CustomAction<WorkerPoolResource, Actions.SortWorkerPoolsResponder>()
                    .WithDescription(
                        "Takes an array of work pool IDs as the request body, uses the order of items in the array to sort the worker pools on the server. The ID of every worker pool must be specified.");

            // WorkerPoolSortOrderWillBeAssignedRule appears only here, on create, and not on
            // modify.
            Post["/workerpools"] =
                _ =>
                    this.Create<WorkerPool, WorkerPoolResource>()
                    .WithDescription(
                        "Creates a new worker pool.")
                    .WithRule(new ThereCanOnlyBeOneDefaultWorkerPoolRule())
                    .WithRule(new WorkerPoolSortOrderWillBeAssignedRule());

            Put["/workerpools/{id}"] =
                 _ =>
                     this.Modify<WorkerPool, WorkerPoolResource>()
                    .WithDescription(
                        "Modifies an existing worker pool.")
                    .WithRule(new ADefaultWorkerPoolMustExist())
                    .WithRule(new ThereCanOnlyBeOneDefaultWorkerPoolRule());

            Delete["/workerpools/{id}"] =
                    _ =>
                        this.DeleteOnBackground<WorkerPool, WorkerPoolResource>()
                        .WithDescription(
                            "Deletes an existing pool.")
                        .WithRule(new DefaultWorkerPoolCannotBeDeleted());

        }
    }
}
