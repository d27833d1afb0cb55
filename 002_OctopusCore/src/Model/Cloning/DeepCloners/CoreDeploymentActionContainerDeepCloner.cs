/*
 * Marks the base deployment action container cloner as a default cloner without changing any of
 * its behaviour.
 */
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Cloning.DeepCloners
{
    [DefaultDeepCloner]
    internal class CoreDeploymentActionContainerDeepCloner : DeploymentActionContainerDeepCloner
    {

    }
}
