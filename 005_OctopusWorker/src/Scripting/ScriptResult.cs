/*
 * Wraps a script's exit code and its filtered output. It exposes the output's collections and
 * derives success, cancellation and timeout from the exit code.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Packages;
using Octopus.Shared.Tasks;

namespace Octopus.Worker.Scripting
{
    public class ScriptResult
    {
        readonly int exitCode;
        readonly ScriptOutputFilter output;

        public ScriptResult(int exitCode, ScriptOutputFilter output)
        {
            this.exitCode = exitCode;
            this.output = output;
        }

        public int ExitCode => exitCode;
        public List<ServiceMessage> ServiceMessages => output.ServiceMessages;
        public Dictionary<string, string> OutputVariables => output.OutputVariables;
        public List<CollectedArtifact> Artifacts => output.Artifacts;
        public List<StagedPackage> FoundPackages => output.FoundPackages;
        public StagedPackage PackageVerification => output.DeltaPackageVerifcation;
        public string DeltaPackageError => output.DeltaPackageError;

        /// <summary>
        /// True on a non-zero exit, or when any delta error text was recorded.
        /// </summary>
        public bool PackageDeltaWasUnsuccessful => WasUnsuccessful || DeltaPackageError != null;

        /// <summary>
        /// True only when the exit code is 0 and the output flag is also set.
        /// </summary>
        public bool CalamariFoundPackage => WasSuccessful && output.CalamariFoundPackage;

        public bool WasCancelled => ExitCode == -43;
        public bool TimedOut => ExitCode == -44;
        public bool WasUnsuccessful => ExitCode != 0;
        public bool WasSuccessful => ExitCode == 0;

        public ScriptResult EnsureSuccessful()
        {
            // The cancellation and timeout codes are also non-zero, so they must be tested first.
            // Otherwise they would surface as an ActivityFailedException.
            if (WasCancelled)
                throw new OperationCanceledException("The remote script was cancelled");
            if (TimedOut)
                throw new TimeoutException("The remote script timed out waiting for another script to complete");
            if (WasUnsuccessful)
                throw new ActivityFailedException(output.ResultMessage ?? $"The remote script failed with exit code {exitCode}");
            return this;
        }

        public static ScriptResult Nothing()
        {
            // Uses exit code 0 and an empty output filter, so the result counts as successful.
            return new ScriptResult(0, new ScriptOutputFilter());
        }
    }
}
