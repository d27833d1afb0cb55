/*
 * Three kinds of deployment environment: static, parent and ephemeral.
 */
namespace Octopus.Core.Model.Environments
{
    public enum DeploymentEnvironmentType
    {
        Static,
        Parent,
        Ephemeral
    }
}
