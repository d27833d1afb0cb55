namespace Octopus.Core.Features.ProcessTemplates;

/// <summary>
/// Information about a process template step that could not be loaded.
/// </summary>
/// <param name="StepName">The name of the step that references the missing template.</param>
/// <param name="Slug">The slug of the process template that could not be loaded.</param>
/// <param name="Reason">The reason the template could not be loaded.</param>
public record MissingProcessTemplateVersion(string StepName, string Slug, MissingReason Reason);
