/*
 * Extracts a tool package on the local machine instead of through a script. It unpacks the stream
 * into the folder the bootstrapper generator reports for inlining in scripts, then writes a
 * Success.txt marker. Success and failure are both returned as a ScriptResult exit code, 0 or
 * -453, so callers see the same shape as a script run; exceptions are logged at verbose level
 * rather than rethrown.
 */
using System;
using System.IO;
using Octopus.Core.Packages.Extraction;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public class UnzipLocallyToolExtractionStrategy : IToolExtractionStrategy
    {
        readonly ILog log;
        readonly IGenericPackageExtractor genericPackageExtractor;

        public UnzipLocallyToolExtractionStrategy(ILog log, IGenericPackageExtractor genericPackageExtractor)
        {
            this.log = log;
            this.genericPackageExtractor = genericPackageExtractor;
        }

        public CompressionType ToolCompressionType => CompressionType.Zip;
        
        public ScriptResult Extract(IBootstrapperScriptGenerator bootstrapperScriptGenerator, IDeploymentPackageVersion package, Stream stream,
            Action<int> progress)
        {
            // Uses the InliningInScript form of the folder, as opposed to the AddingToVariables
            // form used when setting tool path variables.
            var location = bootstrapperScriptGenerator.GetPackageFolder(package, PackageFolderUsage.InliningInScript);

            try
            {
                // The Zip stream is opened with the ".nupkg" extractor, which reads the package as
                // a zip archive.
                var extractor = genericPackageExtractor.GetExtractor(".nupkg");
                extractor.Install(stream, location, log, false);

                // The marker is written only after Install returns without throwing. Dispose
                // closes the empty file at once so that no handle stays open.
                File.Create(Path.Combine(location, "Success.txt")).Dispose();
                return new ScriptResult(0, new ScriptOutputFilter());
            }
            catch (Exception e)
            {
                log.Verbose(e.PrettyPrint(true));
                return new ScriptResult(-453, new ScriptOutputFilter());
            }
        }
    }
}
