/*
 * Chooses the instruction type from the handler's launcher string. A node launcher yields a
 * NodeInstruction built from the handler's ID, version, command and variables. A sashimi launcher
 * yields a SashimiInstruction with a fixed command string. Any other launcher throws
 * InvalidOperationException naming both supported launchers.
 */
using System;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    internal static class InstructionFactory
    {
        public static Instruction Create(
            IVersionedActionHandler handler,
            StepPackageCommand stepPackageCommand,
            IActionAndTargetScopedVariables inputs,
            string inputsVariableName)
        {
            // Matching is exact and case-sensitive against the constants, so a launcher of 'Node'
            // would fall through to the exception.
            return handler.Launcher switch
            {
                NodeDeploymentTool.NodeId => new NodeInstruction(
                    handler.Id,
                    handler.Version,
                    stepPackageCommand,
                    inputs,
                    inputsVariableName),
                SashimiDeploymentTool.SashimiId => new SashimiInstruction("this is the command to execute"),
                _ => throw new InvalidOperationException($"Step package {handler.Id} launcher '{handler.Launcher}' is not supported - only '{NodeDeploymentTool.NodeId}' and '{SashimiDeploymentTool.SashimiId}' are supported launchers")
            };
        }
    }
}
