/*
 * Serves step packages from the folder named by an environment variable, and is enabled only when
 * that variable is set.
 */
using System;
using Octopus.Data;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.StepPackages
{
    public class DevStepPackageSource : LocalStepPackageSource, IDevStepPackageSource
    {
        private const string EnvironmentVariableName = "OCTOPUS_DEV_STEP_PACKAGE_FOLDER";
        /// <summary>
        /// Read once, when the type is first initialised, so later changes to the variable have no
        /// effect.
        /// </summary>
        private static readonly string DevStepFolder = Environment.GetEnvironmentVariable(EnvironmentVariableName);

        /// <summary>
        /// When the variable is unset, the base constructor falls back to the default steps folder,
        /// but IsEnabled reports false.
        /// </summary>
        public DevStepPackageSource(StepPackageMetadataReader metadataReader, ILogger logger, IOctopusFileSystem fileSystem) :base(DevStepFolder, metadataReader, logger, fileSystem)
        {
        }

        public bool IsEnabled => DevStepFolder != null;
    }
}
