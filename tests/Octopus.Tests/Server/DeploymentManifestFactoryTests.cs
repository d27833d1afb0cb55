/*
 * Checks how DeploymentManifestFactory collects the skip-if-already-installed variable for a
 * deployment. SkipBehaviour subclasses the factory with null dependencies only to reach its
 * protected collection method. The variables it collects are wrapped in a manifest and read back
 * through the special variable name.
 */
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Tests.Server;

public class DeploymentManifestFactoryTests
{
    /// <summary>
    /// All thirteen constructor dependencies are null, so this subclass can only call factory code
    /// that never touches them.
    /// </summary>
    class SkipBehaviour() : DeploymentManifestFactory(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!)
    {
        /// <summary>
        /// Writes the skip-behaviour variables into a fresh collection, so the test sees those
        /// variables and nothing else.
        /// </summary>
        public VariableCollection Collect(Deployment deployment, Release release)
        {
            var result = new VariableCollection();
            CollectSkipBehaviourVariables(result, deployment, release);
            return result;
        }
    }

    [Fact]
    public void A_forced_redeployment_overrides_the_release_default_to_skip_installed_packages()
    {
        var space = new SpaceId("Spaces-1");
        var project = new Project(space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        // The release defaults to skipping packages that are already installed, and the deployment
        // flag set below has to override that.
        var release = new Release(new ReleaseId("Releases-1"), space, new ProjectId("Projects-1"), new ChannelId("Channels-1"), "1.0.0",
            new ReleaseDeploymentSettings { DefaultToSkipIfAlreadyInstalled = true }, null, null, null);
        var environment = new StaticDeploymentEnvironment(space, new DeploymentEnvironmentId("Environments-1"), "Production", "production");
        var (deployment, _) = Deployment.CompletedDeployment(new DeploymentId("Deployments-1"), "Deploy", project, release, "deploymentprocess-Projects-1", environment, null!,
            new ServerTaskId("ServerTasks-1"), null, null, new ReferenceCollection(), new ReferenceCollection(), false, false, false, "");
        // Redeployment is forced after the deployment is created, so the collected variable must
        // be False even though the release default says to skip.
        deployment.ForcePackageRedeployment = true;

        var variables = new SkipBehaviour().Collect(deployment, release);
        var manifest = new DeploymentManifest(variables, new ProjectId("Projects-1"), new DeploymentEnvironmentId("Environments-1"), new ChannelId("Channels-1"), null!, new ReferenceCollection());

        // The value is compared as the string False, since variable values are read back as text.
        Assert.Equal("False", manifest.GetVariableDefinitions(null!).Get(SpecialVariables.Action.Package.SkipIfAlreadyInstalled));
    }
}
