/*
 * Turns a set of mapping failures into a domain exception. The title names the direction of the
 * conversion and, for recognised models, which model was involved, and each failure becomes one
 * message. The strategy and the failure list stay available on the exception for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class TinyTypeMappingException : AggregateDomainException
    {
        public TinyTypeConversionStrategy Strategy { get; }

        public IReadOnlyCollection<MappingFailure> Failures { get; }

        public TinyTypeMappingException(
            object model,
            TinyTypeConversionStrategy strategy,
            IReadOnlyCollection<MappingFailure> failures)
            : base(GetMessages(strategy, failures), GetTitle(model, strategy))
        {
            Strategy = strategy;
            Failures = failures;
        }

        /// <summary>
        /// For example, strategy IdToName with a DeploymentProcess model gives "Error mapping from
        /// IDs to names for deployment process". For a model GetDescriptionForModel does not match,
        /// the " for ..." suffix is left off.
        /// </summary>
        static string? GetTitle(object model, TinyTypeConversionStrategy strategy)
        {
            var description = GetDescriptionForModel(model);
            return $"Error mapping from {GetFromValueType(strategy)}s to {GetToValueType(strategy)}s{(description == null ? "" : " for " + description)}";
        }

        /// <summary>
        /// Produces one message per failure in the collection's order, so path p with unknown value
        /// x under SlugToId gives: p has unknown slug "x".
        /// </summary>
        static string[] GetMessages(TinyTypeConversionStrategy strategy, IReadOnlyCollection<MappingFailure> failures)
        {
            return failures
                .Select(f => $"{f.Path} has unknown {GetFromValueType(strategy)} \"{f.UnknownValue}\"")
                .ToArray();
        }

        /// <summary>
        /// These helpers run while the base constructor arguments are evaluated, so an unlisted
        /// strategy throws ArgumentOutOfRangeException while the exception itself is being built.
        /// </summary>
        static string GetFromValueType(TinyTypeConversionStrategy strategy) => strategy switch
        {
            TinyTypeConversionStrategy.NameToId => "name",
            TinyTypeConversionStrategy.NameToSlug => "name",
            TinyTypeConversionStrategy.IdToName => "ID",
            TinyTypeConversionStrategy.IdToSlug => "ID",
            TinyTypeConversionStrategy.SlugToId => "slug",
            _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null)
        };

        static string GetToValueType(TinyTypeConversionStrategy strategy) => strategy switch
        {
            TinyTypeConversionStrategy.NameToId => "ID",
            TinyTypeConversionStrategy.NameToSlug => "slug",
            TinyTypeConversionStrategy.IdToName => "name",
            TinyTypeConversionStrategy.IdToSlug => "slug",
            TinyTypeConversionStrategy.SlugToId => "ID",
            _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null)
        };

        static string? GetDescriptionForModel(object model) => model switch
        {
            Runbook runbook => $"Runbook '{runbook.Id.ToLegacyStringId()}' ('{runbook.Name}')",
            RunbookProcess runbookProcess => $"Runbook process '{runbookProcess.Id.ToLegacyStringId()}'",
            DeploymentProcess => "deployment process",
            DeploymentSettings => "deployment settings",
            Core.Model.Variables.ProjectVariables => "variables",
            _ => null
        };
    }
}
