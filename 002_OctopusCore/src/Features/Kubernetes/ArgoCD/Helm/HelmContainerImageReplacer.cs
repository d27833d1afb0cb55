/*
 * Rewrites image tags in Helm values YAML text for the image paths named by the annotations. The
 * original text is parsed once into a variable dictionary, which resolves each annotation into an
 * image reference and tag path. Each applicable update edits a running copy of the text, which is
 * reparsed on every edit. The result carries the final text plus the set of references that were
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public class HelmContainerImageReplacer
{
    private string yamlContent;
    private string defaultClusterRegistry;
    private List<string> imagePathAnnotations;

    public HelmContainerImageReplacer(string yamlContent, string defaultClusterRegistry, List<string> imagePathAnnotations)
    {
        this.yamlContent = yamlContent;
        this.defaultClusterRegistry = defaultClusterRegistry;
        this.imagePathAnnotations = imagePathAnnotations;
    }

    public ImageReplacementResult UpdateImages(List<ContainerImageReference> imagesToUpdate)
    {
        var updatedReferences = new HashSet<string>();

        var parsedYaml = new HelmYamlParser(yamlContent);
        var imagePathDictionary = HelmValuesEditor.GenerateVariableDictionary(parsedYaml);

        var existingImageReferences = imagePathAnnotations
                                      .Select(p => TemplatedImagePath.Parse(p, imagePathDictionary, defaultClusterRegistry));
        var newYamlContents = yamlContent;
        foreach (var existingImageReference in existingImageReferences)
        {
            // When several requested images match the same existing reference, only the first one
            // in the list is used.
            var imageReferenceToUse = imagesToUpdate.FirstOrDefault(i => i.IsMatch(existingImageReference.ImageReference));

            // A tag is rewritten only when a match exists and its tag differs ignoring case, so a
            // requested V1 against an existing v1 changes nothing.
            if (imageReferenceToUse != null && !imageReferenceToUse.Tag.Equals(existingImageReference.ImageReference.Tag, StringComparison.OrdinalIgnoreCase))
            {
                // A templated tag path holds only the tag, so the new tag is written there
                // directly.
                if (existingImageReference.TagIsTemplateToken)
                {
                    newYamlContents = HelmValuesEditor.UpdateNodeValue(newYamlContents, existingImageReference.TagPath, imageReferenceToUse.Tag);
                }
                else
                {
                    // Otherwise the path holds a full reference. It is read from the original
                    // parse, given the new tag, and written back whole.
                    var updatedReference = ContainerImageReference.FromReferenceString(parsedYaml.GetValueAtPath(existingImageReference.TagPath), defaultClusterRegistry)
                                                  .WithTag(imageReferenceToUse.Tag);

                    newYamlContents = HelmValuesEditor.UpdateNodeValue(newYamlContents, existingImageReference.TagPath, updatedReference);
                }

                // Applied references go into a set, so one update applied at several paths is
                // reported only once.
                updatedReferences.Add(imageReferenceToUse.ToString());
            }
        }

        return new ImageReplacementResult(newYamlContents, updatedReferences);
    }
}
