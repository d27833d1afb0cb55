/*
 * Builds checkers that report whether a change to a set of environment, project or tenant ids
 * involves ids outside what the caller's query returned. Each With method queries one store
 * through the caller's QueryContext and collects the ids of the documents it gets back. It wraps
 * those ids in a Compare, which also carries the plural noun used in messages. The returned
 * EvaluateIdAccess compares id sets against that list and returns an error string, or null when
 * nothing is lacking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// Only the environment store is generic over T, so one evaluator type serves any
/// DeploymentEnvironmentBase subtype.
/// </summary>
public class IdAccessEvaluator<T> : IIdAccessEvaluator
    where T : DeploymentEnvironmentBase
{
    readonly IReadOnlyDocumentStore<T, string> deploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;


    /// <summary>
    /// The constructor is private, so instances come only from Create.
    /// </summary>
    IdAccessEvaluator(IReadOnlyDocumentStore<T, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public static IIdAccessEvaluator Create(IReadOnlyDocumentStore<T, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        return new IdAccessEvaluator<T>(deploymentEnvironmentDocumentStore, projectDocumentStore, tenantDocumentStore);
    }

    public IEvaluateIdAccess WithEnvironments(IOctopusQueryExecutor queryExecutor)
    {
        // The ids read here become AllAccessible, which is the only list the later checks treat as
        // visible.
        var environments = deploymentEnvironmentDocumentStore
            .WithQueryContext(queryExecutor.QueryContext)
            .ApplyChecksToResultsOnly()
            .WithFullTableCache()
            .Query();
        var environmentIds = environments.Select(x => x.Id).ToList();
        return new EvaluateIdAccess(new EnvironmentCompare(environmentIds));
    }

    public IEvaluateIdAccess WithProjects(IOctopusQueryExecutor queryExecutor)
    {
        var projects = projectDocumentStore
            .WithQueryContext(queryExecutor.QueryContext)
            .ApplyChecksToResultsOnly()
            .WithFullTableCache()
            .Query();
        return new EvaluateIdAccess(new ProjectCompare(projects.Select(x => x.Id).ToList()));
    }

    public IEvaluateIdAccess WithTenants(IOctopusQueryExecutor queryExecutor)
    {
        var tenants = tenantDocumentStore
            .WithQueryContext(queryExecutor.QueryContext)
            .ApplyChecksToResultsOnly()
            .WithFullTableCache()
            .Query();
        return new EvaluateIdAccess(new TenantCompare(tenants.Select(x => x.Id).ToList()));
    }

    class EvaluateIdAccess : IEvaluateIdAccess
    {
        internal EvaluateIdAccess(Compare compareWith)
        {
            CompareWith = compareWith;
        }

        Compare CompareWith { get; }

        /// <summary>
        /// Every proposed id must be accessible. Example: proposed {E1, E2, E3} with accessible
        /// {E1, E2} names E3 in the error.
        /// </summary>
        public string GetErrorsWhenLackingAllForModification(IEnumerable<string> proposedSet)
        {
            var lacking = proposedSet
                .Except(CompareWith.AllAccessible)
                .ToList();
            if (!lacking.Any())
                return null;

            var error = $"You are attempting to modify {CompareWith.CollectionType} that you do not have permission to view ({lacking.ReadableJoin("and")})";
            return error;
        }

        /// <summary>
        /// Only ids being added are checked, so ids already in previousSet pass even if they are
        /// not accessible. Example: previous {E9}, proposed {E1, E5, E9}, accessible {E1} leaves
        /// only E5 lacking.
        /// </summary>
        public string GetErrorsForProhibitedIncreaseInSurfaceArea(IEnumerable<string> previousSet, IEnumerable<string> proposedSet)
        {
            // normalize
            previousSet ??= Array.Empty<string>();

            var lacking = proposedSet
                .Except(previousSet)
                .Except(CompareWith.AllAccessible)
                .ToList();
            if (!lacking.Any())
                return null;

            var error = $"You are attempting to add {CompareWith.CollectionType} that you do not have permission to view ({lacking.ReadableJoin("and")})";
            return error;
        }

        /// <summary>
        /// This mirrors the increase check: ids dropped from previousSet must be accessible.
        /// Example: previous {E1, E5}, proposed {E1}, accessible {E1} refuses the removal of E5. A
        /// null previous set removes nothing and returns null.
        /// </summary>
        public string GetErrorsForProhibitedDecreaseInSurfaceArea(IEnumerable<string> previousSet, IEnumerable<string> proposedSet)
        {
            // normalize
            previousSet ??= Array.Empty<string>();

            var lacking = previousSet
                .Except(proposedSet)
                .Except(CompareWith.AllAccessible)
                .ToList();
            if (!lacking.Any())
                return null;

            var error = $"You are attempting to remove {CompareWith.CollectionType} that you do not have permission to view ({lacking.ReadableJoin("and")})";
            return error;
        }
    }

    class EnvironmentCompare : Compare
    {
        public EnvironmentCompare(List<string> fullSet)
            : base("environments", fullSet)
        {
        }
    }

    class ProjectCompare : Compare
    {
        public ProjectCompare(List<string> fullSet)
            : base("projects", fullSet)
        {
        }
    }

    class TenantCompare : Compare
    {
        public TenantCompare(List<string> fullSet)
            : base("tenants", fullSet)
        {
        }
    }

    /// <summary>
    /// Holds the noun used in messages and the accessible ids; the three subclasses differ only in
    /// that noun.
    /// </summary>
    abstract class Compare
    {
        protected Compare(string collectionType, List<string> fullSet)
        {
            CollectionType = collectionType;
            AllAccessible = fullSet;
        }

        public string CollectionType { get; }
        public List<string> AllAccessible { get; }
    }
}
