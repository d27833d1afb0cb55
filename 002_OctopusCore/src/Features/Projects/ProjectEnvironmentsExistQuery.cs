/*
 * Checks that the projects and environments named in a map from project to environments exist,
 * using an IdExistenceChecker. Execute gathers every environment id across the map, removes
 * repeats, and tags each one with the caller's field name before asking the checker which are
 * missing. It then does the same for the map's project keys. Result holds both returned
 * collections, reports whether either is non-empty, and renders them as one message; Delegate
 * matches Execute's signature.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects;

public class ProjectEnvironmentsExistQuery
{
    readonly IdExistenceChecker existenceChecker;

    public ProjectEnvironmentsExistQuery(IdExistenceChecker existenceChecker)
    {
        this.existenceChecker = existenceChecker;
    }

    public class Parameters
    {
        public required IAggregate Aggregate { get; set; }
        /// <summary>
        /// Used as the property name on every NamedId built in Execute, for projects and
        /// environments alike.
        /// </summary>
        public required string Field { get; set; }
        /// <summary>
        /// The keys are the referenced projects and the values are each project's environments;
        /// both sides are checked.
        /// </summary>
        public required IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; }
        /// <summary>
        /// Passed unchanged to the checker for both the environment and the project lookups.
        /// </summary>
        public bool CrossSpaces { get; set; }
    }

    public class Result
    {
        public Result(IReadOnlyCollection<string> missingEnvironments, IReadOnlyCollection<string> missingProjects)
        {
            MissingEnvironments = missingEnvironments;
            MissingProjects = missingProjects;
        }

        /// <summary>
        /// True when either collection has an entry; when this is false, ToString returns an empty
        /// string.
        /// </summary>
        public bool DetectedMissingParameters => MissingEnvironments.Any() || MissingProjects.Any();

        public IReadOnlyCollection<string> MissingEnvironments { get; }
        public IReadOnlyCollection<string> MissingProjects { get; }

        /// <summary>
        /// The environment message comes first and the project message follows it directly. Entries
        /// within each are joined with semicolons; for example, missing entries X and Y give "One
        /// or more referenced environments do not exist: X;Y".
        /// </summary>
        public override string ToString()
        {
            var critique = string.Empty;
            if (DetectedMissingParameters)
            {
                if (MissingEnvironments.Any())
                {
                    critique += "One or more referenced environments do not exist: " + string.Join(";", MissingEnvironments);
                }

                if (MissingProjects.Any())
                {
                    critique += "One or more referenced projects do not exist: " + string.Join(";", MissingProjects);
                }
            }

            return critique;
        }
    }

    public delegate Result Delegate(Parameters parameters);

    public Result Execute(Parameters parameters)
    {
        // Distinct removes repeated environment ids, judged by the id type's equality, so an
        // environment listed under several projects is checked once.
        var referencedEnvironmentIdentifiers = parameters
                                               .ProjectEnvironments
                                               .SelectMany(pe => pe.Value)
                                               .Distinct()
                                               .Select(id => new NamedId { PropertyName = parameters.Field, Id = id.Value })
                                               .ToList();

        // Both checks pass the same aggregate and CrossSpaces flag to the checker.
        var missingEnvironments = existenceChecker.GetMissingIdErrors(parameters.Aggregate, referencedEnvironmentIdentifiers.ToList(), parameters.CrossSpaces);

        // Project ids come from the dictionary keys, so they are already unique and no Distinct is
        // applied.
        var referencedProjectIdentifiers = parameters
                                           .ProjectEnvironments
                                           .Select(pe => pe.Key)
                                           .Select(id => new NamedId { PropertyName = parameters.Field, Id = id.Value })
                                           .ToList();

        var missingProjects = existenceChecker.GetMissingIdErrors(parameters.Aggregate, referencedProjectIdentifiers.ToList(), parameters.CrossSpaces);

        return new Result(missingEnvironments, missingProjects);
    }
}
