/*
 * Holds the space slug and step slug special-variable names in one readonly, read-only-typed
 * collection.
 */
using System.Collections.Generic;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredSlugVariables
{
    public static readonly IReadOnlyCollection<string> SlugVariablesToIgnore =
    [
        SpecialVariables.Space.Slug,
        SpecialVariables.Step.Slug
    ];
}
