/*
 * Immutable pairing of a process template version with a deployment step.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.ProcessTemplates;

public record ProcessTemplateStepReference(ProcessTemplateVersion ProcessTemplateVersion, DeploymentStep ProcessTemplateStep);
