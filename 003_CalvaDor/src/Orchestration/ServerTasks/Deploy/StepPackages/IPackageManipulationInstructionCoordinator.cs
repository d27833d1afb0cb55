/*
 * Declares a synchronous call that yields instructions for a package, identified by id and
 * version, using an InstructionContributorContext.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public interface IPackageManipulationInstructionCoordinator
{
    IEnumerable<Instruction> Generate(string id, string version, InstructionContributorContext context);
}
