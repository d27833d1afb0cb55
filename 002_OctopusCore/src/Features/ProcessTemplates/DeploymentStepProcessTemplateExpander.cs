/*
 * Replaces each process template step in a deployment process with copies of the steps from the
 * process template version that the step references. The first Expand walks the steps lazily,
 * passes ordinary steps through, and finds each template step's version by matching action ids.
 * The second Expand copies the version's steps and actions, prefixes their ids, slugs and names
 * with the using step's, and merges in that step's properties and packages.
 * CorrectActionProperties rewrites properties that hold step ids, step names or package references
 * so they point at the renamed copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Variables.Special;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.Steps;

namespace Octopus.Core.Features.ProcessTemplates
{
    public static class DeploymentStepProcessTemplateExpander
    {
        /// <summary>
        /// Nothing is checked or copied until the result is enumerated, and each enumeration makes
        /// fresh copies. Step order is kept, and each template step's expansion is yielded in its
        /// place.
        /// </summary>
        public static IEnumerable<DeploymentStep> Expand(IEnumerable<DeploymentStep> steps, List<ProcessTemplateStepReference> processTemplateStepReferences)
        {
            foreach (var step in steps)
            {
                if (step.IsProcessTemplateStep())
                {
                    // SingleOrDefault throws if a template step has more than one action; no
                    // action gives null and the explicit error below.
                    var action = step.Actions.SingleOrDefault();
                    if (action == null)
                    {
                        throw new InvalidOperationException($"Process template step '{step.Name}' does not have an action defined. Process template steps must have a single action.");
                    }

                    // A reference matches when the single action of its recorded step has this
                    // action's id. Single throws if a reference step lacks exactly one action, and
                    // SingleOrDefault throws if two references match.
                    var processTemplateVersion = processTemplateStepReferences.SingleOrDefault(p => p.ProcessTemplateStep.Actions.Single().Id == action.Id)
                                                                              ?.ProcessTemplateVersion;

                    // With no matching reference, the template step yields nothing and is dropped
                    // without an error.
                    if (processTemplateVersion is not null)
                    {
                        foreach (var expandedStep in Expand(step, processTemplateVersion))
                        {
                            yield return expandedStep;
                        }
                    }
                }
                else
                {
                    yield return step;
                }
            }
        }
        
        public static IEnumerable<DeploymentStep> Expand(DeploymentStep step, ProcessTemplateVersion processTemplateVersion)
        {
            var processTemplate = processTemplateVersion.ProcessTemplate;
            // If any action on the using step is disabled, every expanded action is disabled
            // below; otherwise each keeps its own setting from the template.
            var isDisabled = step.Actions.Any(a => a.IsDisabled);
            var processTemplateReferenceAction = step.Actions.Single();
            var propertiesInStep = processTemplateReferenceAction.Properties.Where(p => !SpecialVariables.IsActionVariable(p.Key)).ToArray();

            foreach (var originalStep in processTemplate.Steps)
            {
                var duplicateStep = originalStep.Duplicate(false);
                // For using step id s1 and template step id a the copy's id is s1-a, so two steps
                // using the same template get distinct ids.
                duplicateStep.Id = $"{step.Id}-{duplicateStep.Id}";
                duplicateStep.Name = $"{step.Name}-{originalStep.Name}";
                duplicateStep.ChangeSlug($"{step.Slug}-{duplicateStep.Slug}");

                foreach (var duplicateAction in duplicateStep.Actions)
                {
                    duplicateAction.Id = $"{step.Id}-{duplicateAction.Id}";
                    duplicateAction.ChangeSlug($"{step.Slug}-{duplicateAction.Slug}");
                    CorrectActionProperties(duplicateAction, step);
                    // TryAdd keeps any value already on the template action, and that holds for
                    // the three markers and for the using step's properties below.
                    duplicateAction.Properties.TryAdd(SpecialVariables.Action.ProcessTemplate.ConsumingActionName, new Octopus.Variables.PropertyValue(processTemplateReferenceAction.Name, false));
                    duplicateAction.Properties.TryAdd(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug, new Octopus.Variables.PropertyValue(processTemplate.Slug, false));
                    duplicateAction.Properties.TryAdd(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion, new Octopus.Variables.PropertyValue(processTemplateVersion.Version, false));

                    foreach (var propertyInStep in propertiesInStep)
                    {
                        duplicateAction.Properties.TryAdd(propertyInStep.Key, propertyInStep.Value);
                    }
                    
                    // Each copied package that acts as the parameter for a package on the using
                    // action takes that package's feed, package id and version.
                    foreach (var processTemplateReferencePackage in processTemplateReferenceAction.Packages)
                    {
                        foreach (var duplicatePackage in duplicateAction.Packages)
                        {
                            if (duplicatePackage.IsPackageParameterOfCommunityStepTemplateFor(duplicateAction, processTemplateReferencePackage) ||
                                duplicatePackage.IsPackageParameterFor(processTemplateReferencePackage))
                            {
                                duplicatePackage.FeedIdOrName = processTemplateReferencePackage.FeedIdOrName;
                                duplicatePackage.PackageId = processTemplateReferencePackage.PackageId;
                                duplicatePackage.Version = processTemplateReferencePackage.Version;
                            }
                        }
                    }

                    if (isDisabled)
                    {
                        duplicateAction.IsDisabled = isDisabled;
                    }

                    // For using step Deploy and action Build the name becomes Deploy-Build.
                    duplicateAction.Name = step.Name + "-" + duplicateAction.Name;
                }

                yield return duplicateStep;
            }
        }

        /// <summary>
        /// The Single call requires the using step to have exactly one action.
        /// </summary>
        static void CorrectActionProperties(DeploymentAction expandedAction, DeploymentStep processTemplateUsageStep)
        {
            TryPrefixDockerRemoveStepActionIdsWithStepId(expandedAction, processTemplateUsageStep.Id);
            TryPrefixCommunityStepTemplateStepNameParametersWithStepName(expandedAction, processTemplateUsageStep.Name);
            UpdateHelmTemplateValuesSourcesWithUsagePackages(expandedAction, processTemplateUsageStep.Actions.Single().Packages);
        }

        /// <summary>
        /// Rewrites a comma-separated id list the same way Expand renames copies: for stepId s1 and
        /// value "a, b" the result is "s1-a,s1-b". A missing, null or blank value is left
        /// untouched.
        /// </summary>
        static void TryPrefixDockerRemoveStepActionIdsWithStepId(DeploymentAction action, string stepId)
        {
            if (!action.Properties.TryGetValue(SpecialVariables.Action.Docker.RemoveSteps, out var original) || string.IsNullOrWhiteSpace(original?.Value))
                return;

            var originalStepIds = original.Value.Split(',');

            var updatedStepIds = originalStepIds.Select(item => stepId+"-"+item.Trim()).ToList();
            var updatedValue = string.Join(",", updatedStepIds);
            action.Properties[SpecialVariables.Action.Docker.RemoveSteps] = new Octopus.Variables.PropertyValue(updatedValue, false);
        }

        static void TryPrefixCommunityStepTemplateStepNameParametersWithStepName(DeploymentAction action, string stepName)
        {
            if (action.CommunityActionTemplateSnapshot == null)
                return;

            // Parameters whose control type is StepName have values that name a step. Those values
            // are prefixed like the renamed copies, so under step Deploy the value Build becomes
            // Deploy-Build, while null names and blank values are skipped.
            var stepNameParameters = action.CommunityActionTemplateSnapshot.Parameters.Where(p => p.DisplaySettings.ContainsKey("Octopus.ControlType") && 
                                                                                                  p.DisplaySettings["Octopus.ControlType"] == "StepName").ToList();

            if (stepNameParameters.Count == 0)
                return;

            foreach (var stepNameParameter in stepNameParameters)
            {
                if (stepNameParameter.Name != null && action.Properties.TryGetValue(stepNameParameter.Name, out var original) && !string.IsNullOrWhiteSpace(original?.Value))
                {
                    var updateStepName = stepName + "-" + original.Value;
                    action.Properties[stepNameParameter.Name] = new Octopus.Variables.PropertyValue(updateStepName, false);
                }
            }
        }

        static void UpdateHelmTemplateValuesSourcesWithUsagePackages(DeploymentAction expandedAction, CalvaDor.Extensibility.HostServices.Model.PackageReferenceCollection usageActionPackages)
        {
            const string helmTemplateValuesKey = "Octopus.Action.Helm.TemplateValuesSources";
            if (!expandedAction.Properties.TryGetValue(helmTemplateValuesKey, out var original) || string.IsNullOrWhiteSpace(original.Value))
                return;

            var parsedSources = HelmTemplateValuesSourceParser.ParseTemplateValuesSourcesJson(original.Value);

            var wasModified = false;
            var helmTemplateValuesSources = parsedSources.OfType<PackageTemplateValuesSource>();
            foreach (var packageTemplateValuesSource in helmTemplateValuesSources)
            {
                if (packageTemplateValuesSource.PackageParameterName is null)
                    continue;

                // SingleOrDefault throws if several using packages match the name. No match, or an
                // empty package id, leaves the source unchanged.
                var matchedPackage = usageActionPackages.SingleOrDefault(p => p.NameMatches(packageTemplateValuesSource.PackageParameterName));
                if (!string.IsNullOrEmpty(matchedPackage?.PackageId))
                {
                    packageTemplateValuesSource.PackageId = matchedPackage.PackageId;
                    wasModified = true;
                }
            }

            // The JSON is re-serialized only when a source changed, so an unchanged property keeps
            // its original text.
            if (!wasModified) 
                return;
            var jsonResult = HelmTemplateValuesSourceParser.ConvertTemplateValuesSourcesToJson(parsedSources);
            expandedAction.Properties[helmTemplateValuesKey] = new Octopus.Variables.PropertyValue(jsonResult, false);
        }
    }
}
