/*
 * Guided failure setting; zero, the default, defers to the environment.
 */
namespace Octopus.Core.Model.Projects
{
    public enum GuidedFailureMode
    {
        EnvironmentDefault = 0,
        Off = 1,
        On = 2
    }
}
