namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

// Contains the step package commands that we support.
// The step package command line is `calamari step-package exec` or `calamari step-package discover`.
public enum StepPackageCommand
{
    // `discover` is usually run on cloud targets for a given step package.
    // The goal is to determine a set of package ids and versions that should be acquired before proceeding to, `execute`.
    Discover = 1,
    // `execute` is usually run on a deployment or polling target.
    // It is responsible for running the actual step inside the step package
    Execute = 0
}
