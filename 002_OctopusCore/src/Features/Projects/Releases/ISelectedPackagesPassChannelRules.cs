/*
 * Declares a void channel check for a whole release, plus a bool test of one package against a
 * channel version rule.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases;

public interface ISelectedPackagesPassChannelRules
{
    void Check(Project project, Release release, Channel channel, DeploymentProcess deploymentProcess);

    bool ViolatesVersionRule(Channel channel, PackageStepVersion package, DeploymentAction action);
}
