/*
 * Moves the default values of sensitive process template parameters between the template and a
 * store of sensitive values, which are keyed by a GUID kept in OCL. Dehydrating replaces each
 * sensitive value with its identifier text, or an empty string, and fails if the feature toggle is
 * off. Hydrating takes single-value parameters whose value parses as a GUID and loads the matching
 * stored values in one query. It checks that each value exists and belongs to the same template
 * slug, then restores the secret and its identifier. Both methods edit the template in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Variables;
using Octopus.Shared.Util;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms
{
    public class SensitiveParameterHydrator : ISensitiveParameterHydrator
    {
        /// <summary>
        /// Only read here; a GUID with no stored row makes hydration throw.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId> sensitiveValueStore;
        readonly ProcessTemplateSensitiveParametersFeatureToggle sensitiveParametersFeatureToggle;

        public SensitiveParameterHydrator(IReadOnlyDocumentStore<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId> sensitiveValueStore,
            ProcessTemplateSensitiveParametersFeatureToggle sensitiveParametersFeatureToggle)
        {
            this.sensitiveValueStore = sensitiveValueStore;
            this.sensitiveParametersFeatureToggle = sensitiveParametersFeatureToggle;
        }
        
        /// <summary>
        /// Restore previously stripped default values for sensitive process template parameters which are not part of the template
        /// </summary>
        public async Task HydrateParameters(ProcessTemplate processTemplate, CancellationToken cancellationToken)
        {
            // Only a parameter with exactly one value counts as having a default; parameters with
            // zero or several values are left alone.
            var sensitiveParametersWithDefaults = processTemplate.Parameters.Where(p => p.IsSensitive() && p.Values.Count == 1).ToList();
            // The toggle is awaited before the count is checked, so it is queried even when the
            // list is empty. When the toggle is off, any default counts, even one that is not a
            // GUID.
            if (!await sensitiveParametersFeatureToggle.IsEnabled(cancellationToken) && sensitiveParametersWithDefaults.Count > 0)
            {
                var parameterNames = string.Join(", ", sensitiveParametersWithDefaults.Select(p => $"'{p.Name}'"));
                throw new InvalidOperationException(
                    $"The sensitive {"parameter".Plural(sensitiveParametersWithDefaults.Count)} {parameterNames} on process template '{processTemplate.Name}' ({processTemplate.Slug}) {HasHave(sensitiveParametersWithDefaults.Count)} a default value. " +
                    $"Default values for sensitive parameters are not currently supported. Please remove the default {"value".Plural(sensitiveParametersWithDefaults.Count)}.");
            }
            
            if (sensitiveParametersWithDefaults.Count == 0)
            {
                return;
            }

            // TryParse filters first, so the Parse in the projection cannot throw.
            var parametersWithGuids = sensitiveParametersWithDefaults
                .Where(p => Guid.TryParse(p.Values[0].Value.Value, out _)) // Ignore legacy default values which are not guids
                .Select(p => new
                {
                    Parameter = p,
                    Guid = Guid.Parse(p.Values[0].Value.Value)
                })
                .ToList();

            if (parametersWithGuids.Count == 0)
            {
                return;
            }

            var guids = parametersWithGuids.Select(x => x.Guid).ToList();
            // One query fetches every referenced value instead of one lookup per parameter;
            // duplicate GUIDs across parameters are harmless in Contains.
            var sensitiveValuesFromDatabase = await sensitiveValueStore.Query()
                .Where(v => guids.Contains(v.OclIdentifier.Value))
                .ToListAsync(cancellationToken);
            // ToDictionary throws if two stored rows share an OCL identifier.
            var dbValuesByGuid = sensitiveValuesFromDatabase.ToDictionary(v => v.OclIdentifier.Value, v => v.Value);
            var dbTemplateSlugsByGuid = sensitiveValuesFromDatabase.ToDictionary(v => v.OclIdentifier.Value, v => v.ProcessTemplateSlug);
            
            foreach (var parameter in parametersWithGuids)
            {
                dbValuesByGuid.TryGetValue(parameter.Guid, out var dbValue);
                // A GUID missing from the results leaves dbValue null, which is reported as a
                // dangling reference.
                if (dbValue == null)
                {
                    throw new DomainException($"The process template '{processTemplate.Name}' ({processTemplate.Slug}) parameter '{parameter.Parameter.Name}' contains reference '{parameter.Guid}' which does not exist in the database. " +
                                              $"Please reconfigure the default value for this parameter.");
                }

                dbTemplateSlugsByGuid.TryGetValue(parameter.Guid, out var dbTemplateSlug);
                // A stored value whose template slug differs is rejected, so a GUID copied from
                // another template's OCL cannot load that template's secret.
                if (dbTemplateSlug != processTemplate.Slug)
                {
                    throw new DomainException($"The process template '{processTemplate.Name}' ({processTemplate.Slug}) parameter '{parameter.Parameter.Name}' contains reference '{parameter.Guid}' which belongs to another process template. " +
                                              $"Please reconfigure the default value for this parameter.");
                }
                
                // The value is rebuilt with true, the sensitive form that dehydration looks for.
                // The GUID is kept as OclIdentifier so a later dehydrate writes the same reference
                // back.
                parameter.Parameter.Values[0].Value = new PropertyValue(dbValue.Value, true);
                parameter.Parameter.Values[0].OclIdentifier = parameter.Guid;
            }
        }

        /// <summary>
        /// Strip default values for sensitive process template parameters which are not part of the template,
        /// and replace them with a guid linking the default value to an entry in the database.
        /// If the feature toggle is off, and we are strippiong a value, then we cannot archive this process template,
        /// as any values being stripped will then be lost forever.
        /// </summary>
        public async Task DehydrateParameters(ProcessTemplate processTemplate, CancellationToken cancellationToken)
        {
            // Names are gathered across all parameters so a single exception lists every offender;
            // a name is added once per sensitive value.
            var unsupportedParameters = new List<string>();

            foreach (var parameter in processTemplate.Parameters)
            {
                if (!parameter.IsSensitive())
                {
                    continue;
                }

                // Only values flagged sensitive are replaced; non-sensitive values on a sensitive
                // parameter stay as they are.
                foreach (var value in parameter.Values.Where(value => value.Value.IsSensitive))
                {
                    // The toggle is awaited for each sensitive value. When it is off, the value is
                    // still stripped below before the error is raised.
                    if (!await sensitiveParametersFeatureToggle.IsEnabled(cancellationToken))
                    {
                        unsupportedParameters.Add(parameter.Name);
                    }

                    // A value with an OclIdentifier becomes that GUID's text, and one without
                    // becomes an empty string, both marked non-sensitive.
                    value.Value =
                        new PropertyValue(value.OclIdentifier?.ToString() ?? string.Empty, false); //We can't save property values to git
                }
            }

            // The template has already been stripped by now, so it holds no secrets even when this
            // throws.
            if (unsupportedParameters.Count > 0)
            {
                var parameterNames = string.Join(", ", unsupportedParameters.Select(p => $"'{p}'"));
                throw new InvalidOperationException(
                    $"The sensitive {"parameter".Plural(unsupportedParameters.Count)} {parameterNames} on process template '{processTemplate.Name}' ({processTemplate.Slug}) {HasHave(unsupportedParameters.Count)} a default value. " +
                    $"Default values for sensitive parameters are not currently supported. Please remove the default {"value".Plural(unsupportedParameters.Count)}.");
            }
        }

        /// <summary>
        /// Gives has for a count of one and have for any other count, including zero.
        /// </summary>
        static string HasHave(int count) => count == 1 ? "has" : "have";
    }
}
