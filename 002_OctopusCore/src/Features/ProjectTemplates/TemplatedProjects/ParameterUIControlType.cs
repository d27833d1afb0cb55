namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects;

/// <summary>
/// The control types of a project template parameter whose values a templated project stores in a
/// form of their own: the name of each member is the control type written in the parameter's
/// display settings.
/// </summary>
public enum ParameterUIControlType
{
    Package,
    Project
}
