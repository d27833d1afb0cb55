/*
 * Moves deployment process steps and actions from name labels to slug labels and keeps every
 * reference consistent. The steps run in a set order. First, the label pass relabels each step and
 * action block and builds a map from name to slug. Second, that map rewrites donor package step
 * references in deployment_settings.ocl, which is saved directly. Third, the process document is
 * deserialized and its remaining name references are converted to slugs by the tiny type converter
 * before the document is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.Ocl;
using Octopus.Shared.Util;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0004ConvertNamesToSlugs : ModifyStep<DeploymentProcess, DeploymentProcessIdentifier>
{
    private readonly ITinyTypeConverter tinyTypeConverter;

    public Migration0004ConvertNamesToSlugs(ITinyTypeConverter tinyTypeConverter) : base("deployment_process.ocl")
    {
        this.tinyTypeConverter = tinyTypeConverter;
    }

    protected override async Task<OclDocument> Execute(MigrationContext context, OclDocument processDocument, CancellationToken cancellationToken)
    {
        // Labels must be swapped first because the map they produce drives the deployment settings
        // rewrite on the next line.
        var nameSlugMap = UpdateLabels(processDocument);
        await UpdateDeploymentSettings(context, nameSlugMap, cancellationToken);
        processDocument = await ConvertNamesToSlugs(context, processDocument, cancellationToken);

        return processDocument;
    }

    private IDictionary<string, string> UpdateLabels(OclDocument processDocument)
    {
        var nameSlugMap = new Dictionary<string, string>();
        
        foreach (var element in processDocument)
        {
            if ((element is not OclBlock step) || (step.Name != "step")) continue;
            
            SwapLabelWithSlug(step, nameSlugMap);

            foreach (var stepElement in step)
            {
                if ((stepElement is not OclBlock action) || (action.Name != "action")) continue;
                
                SwapLabelWithSlug(action, nameSlugMap);
            }
        }

        return nameSlugMap;
    }

    private void SwapLabelWithSlug(OclBlock block, Dictionary<string, string> nameSlugMap)
    {
        // Unlabelled blocks are left unchanged and get no name attribute.
        if (!block.Labels.Any())
            return;
        // Single throws if a block carries more than one label, so such a document fails the
        // migration.
        var name = block.Labels.Single();
        // The map's ContainsValue is passed in, so slugs already given to earlier steps or actions
        // in this document count as taken; steps and actions share one slug space.
        var slug = SlugGenerator.GenerateSlug(name, nameSlugMap.ContainsValue);
        // If two blocks have the same name, the later slug overwrites the entry, so settings
        // references resolve to the last block with that name.
        nameSlugMap[name] = slug;
        
        block.Labels.Clear();
        block.Labels.Add(slug);

        // The original display name is kept as a name attribute, so it is not lost when the label
        // becomes the slug.
        var nameAttribute = new OclAttribute("name", name);
        block.Add(nameAttribute);
    }

    private async Task UpdateDeploymentSettings(MigrationContext context, IDictionary<string, string> nameSlugMap, CancellationToken cancellationToken)
    {
        var deploymentSettingsDocument = await context.LoadOclDocument<OclDocument>("deployment_settings.ocl", cancellationToken);

        foreach (var element in deploymentSettingsDocument)
        {
            if ((element is not OclBlock versioningStrategy) || (versioningStrategy.Name != "versioning_strategy")) continue;

            foreach (var strategyElement in versioningStrategy)
            {
                if ((strategyElement is not OclBlock donor) || (donor.Name != "donor_package")) continue;

                foreach (var donorPackageElement in donor)
                {
                    if ((donorPackageElement is not OclAttribute attribute) || (attribute.Name != "step")) continue;
                    if (attribute.Value is null) continue;
                    var existingStepName = (string)attribute.Value;
                    if (string.IsNullOrEmpty(existingStepName)) continue;
                    
                    // Step names not found in the map, such as references to steps that no longer
                    // exist, are left as they were.
                    if (nameSlugMap.TryGetValue(existingStepName, out var slug))
                    {
                        attribute.Value = slug;
                    }
                }
            }
        }

        // The settings file is written back even when no reference changed.
        var serializedDocument = context.OclSerializer.Serialize(deploymentSettingsDocument);
        await context.FileSystemOperation.WriteFile("deployment_settings.ocl", serializedDocument, cancellationToken);
    }

    private async Task<OclDocument> ConvertNamesToSlugs(MigrationContext context, OclDocument processDocument, CancellationToken cancellationToken)
    {
        // The document is turned into the typed model so the converter can change name references
        // inside it, then turned back into OCL for the base step.
        var process = context.OclSerializer.Deserialize<DeploymentProcess>(processDocument);
        var projectId = context.ProjectId;

        await tinyTypeConverter.Convert(projectId, process, TinyTypeConversionStrategy.NameToSlug, cancellationToken);

        return context.OclSerializer.ToOclDocument(process);
    }
}
