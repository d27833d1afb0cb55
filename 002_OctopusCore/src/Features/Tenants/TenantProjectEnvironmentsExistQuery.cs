/*
 * Checks that every tenant, project and environment id in a set of tenant-project-environment
 * links exists. Each kind's ids are wrapped as NamedId values and given to the existence checker,
 * which returns error strings per kind. Result keeps the three error lists apart, and its
 * DetectedMissingParameters and ToString summarise them. Delegate has the same shape as Execute,
 * so callers can take the query as a function.
 */
using Octopus.Core.Model;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.Tenants;

public class TenantProjectEnvironmentsExistQuery(IdExistenceChecker existenceChecker)
{
    public Result Execute(Parameters parameters)
    {
        // Distinct means each environment is checked once: three links to environment E1 yield a
        // single NamedId for E1.
        var distinctEnvironmentIds = parameters.TenantProjectEnvironments.Select(pe => pe.EnvironmentId).Distinct()
            .Select(id => new NamedId { PropertyName = parameters.Field, Id = id.Value })
            .ToList();
        var environmentErrors = existenceChecker.GetMissingIdErrors(parameters.Aggregate, distinctEnvironmentIds, parameters.CrossSpaces);

        // No Distinct here, so a tenant linked to two projects is passed to the checker twice.
        var distinctTenantIds = parameters.TenantProjectEnvironments.Select(pe => pe.TenantId)
            .Select(id => new NamedId { PropertyName = parameters.Field, Id = id.Value })
            .ToList();
        var tenantErrors = existenceChecker.GetMissingIdErrors(parameters.Aggregate, distinctTenantIds, parameters.CrossSpaces);

        var distinctProjectIds = parameters.TenantProjectEnvironments.Select(pe => pe.ProjectId)
            .Select(id => new NamedId { PropertyName = parameters.Field, Id = id.Value })
            .ToList();
        var projectErrors = existenceChecker.GetMissingIdErrors(parameters.Aggregate, distinctProjectIds, parameters.CrossSpaces);
        
        // The constructor takes tenants, projects, environments in that order, not the order the
        // lists were built above.
        return new Result(tenantErrors, projectErrors, environmentErrors);
    }

    public class Parameters
    {
        public required IAggregate Aggregate { get; set; }
        public required string Field { get; set; }
        public required ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironments { get; set; }
        /// <summary>
        /// Passed unchanged to every checker call; defaults to false when not set.
        /// </summary>
        public bool CrossSpaces { get; set; }
    }

    public delegate Result Delegate(Parameters parameters);

    public class Result
    {
        public Result(IReadOnlyCollection<string> missingTenants, IReadOnlyCollection<string> missingProjects, IReadOnlyCollection<string> missingEnvironments)
        {
            MissingEnvironments = missingEnvironments;
            MissingTenants = missingTenants;
            MissingProjects = missingProjects;
        }

        /// <summary>
        /// True when any of the three lists has at least one entry.
        /// </summary>
        public bool DetectedMissingParameters => MissingEnvironments.Any() || MissingTenants.Any() || MissingProjects.Any();
        public IReadOnlyCollection<string> MissingEnvironments { get; }
        public IReadOnlyCollection<string> MissingTenants { get; }
        public IReadOnlyCollection<string> MissingProjects { get; }

        public override string ToString()
        {
            // Returns an empty string when nothing is missing; otherwise environment, tenant and
            // project sections follow in that order, each with its ids joined by semicolons.
            var message = string.Empty;
            if (DetectedMissingParameters)
            {
                if (MissingEnvironments.Any())
                    message += "One or more referenced environments do not exist: " + string.Join(";", MissingEnvironments);
                if (MissingTenants.Any())
                    message += "One or more referenced tenants do not exist: " + string.Join(";", MissingTenants);
                if (MissingProjects.Any())
                    message += "One or more referenced projects do not exist: " + string.Join(";", MissingProjects);
            }

            return message;
        }
    }
}
