/*
 * Translates machine-search query-string values into SQL filters on a query builder. Customize
 * reads the roles, ids, partialName and isDisabled values from the request and hands them to
 * ApplyQuery. ApplyQuery adds an OR-group for the environment ids, a name LIKE filter, an OR-group
 * for roles and a disabled-only filter, each only when its input is present. ApplyWorkerQuery
 * follows the same pattern with worker pool ids in place of environment ids and no roles.
 * BuildFromCsv produces each OR-group and numbers its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// One column match within a CSV OR-group: the SQL fragment plus the parameter name and value
    /// it binds.
    /// </summary>
    public struct MachineQueryFilter
    {
        public string Query { get; set; }
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }
    }

    public class SearchMachinesByFilterRule : IQueryRule
    {
        public string Description => "Filters the machines by the supported filter parameters";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var rolesCsv = context.Request.Query.roles;
            var environmentIdsCsv = context.Request.Query.ids; //ids are environment ids
            var partialName = context.Request.Query.partialName;
            var isDisabled = context.Request.Query.isDisabled;

            return ApplyQuery(query, environmentIdsCsv, partialName, rolesCsv, isDisabled);
        }

        static IQueryBuilder<TModel> BuildFromCsv<TModel>(IQueryBuilder<TModel> query, string csv, string paramPrefix, string colName)
            where TModel : class
        {
            if (!string.IsNullOrEmpty(csv))
            {
                var queryFilters = new List<MachineQueryFilter>();
                // Split keeps empty entries, so "a,,b" yields three parameters, one of them with
                // an empty value.
                var list = csv.Split(',').ToList();

                var idx = 0;
                foreach (var role in list)
                {
                    var paramName = paramPrefix + idx;
                    var machineQueryFilter = new MachineQueryFilter
                    {
                        Query = $"[{colName}] LIKE @{paramName}",
                        ParameterName = paramName,
                        ParameterValue = role
                    };

                    queryFilters.Add(machineQueryFilter);
                    idx++;
                }

                var csvQuery = $"({string.Join(" OR ", queryFilters.Select(q => q.Query))})";
                foreach (var filter in queryFilters)
                {
                    query.Where(csvQuery).LikePipedParameter(filter.ParameterName, filter.ParameterValue);
                }
            }

            return query;
        }

        public static IQueryBuilder<TModel> ApplyQuery<TModel>(IQueryBuilder<TModel> query, string environmentIdsCsv, string partialName, string rolesCsv, bool isDisabled)
            where TModel : class
        {
            query = BuildFromCsv(query, environmentIdsCsv, "environment_", "EnvironmentIds");

            if (!string.IsNullOrEmpty(partialName))
                query.Where("[Name] LIKE @partialName").LikeParameter("partialName", partialName);

            query = BuildFromCsv(query, rolesCsv, "role_", "Roles");

            // False adds no condition, so disabled and enabled machines are both returned rather
            // than only enabled ones.
            if (isDisabled)
                query.Where("[IsDisabled] = 1");

            return query;
        }

        public static IQueryBuilder<TModel> ApplyWorkerQuery<TModel>(IQueryBuilder<TModel> query, string workerpoolIdsCsv, string partialName, bool isDisabled)
            where TModel : class
        {
            query = BuildFromCsv(query, workerpoolIdsCsv, "workerpool_", "WorkerPoolIds");

            if (!string.IsNullOrEmpty(partialName))
                query.Where("[Name] LIKE @partialName").LikeParameter("partialName", partialName);

            if (isDisabled)
                query.Where("[IsDisabled] = 1");

            return query;
        }
    }
}
