/*
 * Reads the output variables of a package download action result into a hash, a remote path and a
 * size.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class DownloadedPackageActionResult
    {
        public DownloadedPackageActionResult(IActionHandlerResult result)
        {
            // A missing or non-numeric size leaves Size at its default without failing
            // construction.
            if (long.TryParse(result.OutputVariables[SpecialVariables.StagedPackageSize].Value, out var size))
            {
                Size = size;
            }

            // A null hash or path throws, so every constructed instance carries both values.
            Hash = result.OutputVariables[SpecialVariables.StagedPackageHash].Value ?? throw new Exception("Download package did not return the package hash");
            FullPathOnRemoteMachine = result.OutputVariables[SpecialVariables.StagedPackageFullPathOnRemoteMachine].Value ?? throw new Exception("Download package did not return the location of the downloaded package");
        }

        public string Hash { get; }
        public string FullPathOnRemoteMachine { get; }

        public long Size { get; } // Will be 0 if it could not be parsed
    }
}
