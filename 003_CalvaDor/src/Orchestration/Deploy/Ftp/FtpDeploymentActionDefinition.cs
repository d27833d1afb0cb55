/*
 * Defines the FTP upload step type: its fixed type name and labels, and the three settings a step
 * must supply (package ID, feed and FTP host). Machines for this step are chosen programmatically.
 * Starting the step reuses the package-deployment command, with an added variable flag marking it
 * as FTP.
 */
using System.Collections.Generic;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Package;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server;
using Octopus.Platform.Variables;

namespace CalvaDor.Orchestration.Deploy.Ftp
{
    public class FtpDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public FtpDeploymentActionDefinition()
        {
            ActionType = ActionTypeName;
            DisplayName = "Upload files by FTP";
            Description = "Upload files to a remote server using File Transfer Protocol (FTP).";
        }

        public string ActionType { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public MachineSelection MachineSelection { get { return MachineSelection.SelectProgrammatically; } }
        public const string ActionTypeName = "Octopus.Ftp";

        public IDictionary<string, string> GetDefaultProperties()
        {
            // There are no default properties, so each call returns a new, empty dictionary.
            return new Dictionary<string, string>();
        }

        public IDeploymentActionValidator GetValidator()
        {
            // Each Require call pairs a variable with the message to show when it has no value.
            return new DeploymentActionValidator()
                .Require(SpecialVariables.Action.Package.NuGetPackageId, "Please provide a value for the NuGet package ID")
                .Require(SpecialVariables.Action.Package.NuGetFeedId, "Please select the NuGet feed that this package will be downloaded from")
                .Require(SpecialVariables.Action.Ftp.Host, "Please specify the name of the FTP host");
        }

        public StartDeploymentActionCommand CreateStartMessage(LoggerReference logger, string deploymentId, string deploymentActionId, string machineId, PackageMetadata package)
        {
            // A null package throws here rather than producing a command that carries no package.
            if (package == null)
                throw new System.InvalidOperationException("FTP steps require packages to have been acquired before starting.");

            var variables = new VariableDictionary();
            // The flag is stored as text, since true.ToString() gives "True".
            variables.Set(SpecialVariables.Action.IsFtpDeployment, true.ToString());
            return new StartDeployPackageActionCommand(logger, deploymentId, deploymentActionId, package, machineId, variables);
        }
    }
}
