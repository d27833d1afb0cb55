using System.Collections.Generic;

namespace Octopus.Core.Features.ProcessTemplates;

/// <summary>
/// Result of attempting to load process template step references, including any templates that could not be loaded.
/// </summary>
/// <param name="ProcessTemplateStepReferences">Successfully loaded process template step references.</param>
/// <param name="MissingProcessTemplateVersions">Information about process template steps that could not be loaded.</param>
public record ProcessTemplateVersionLoadResult(
    List<Octopus.Core.Model.ProcessTemplates.ProcessTemplateStepReference> ProcessTemplateStepReferences,
    List<MissingProcessTemplateVersion> MissingProcessTemplateVersions);
