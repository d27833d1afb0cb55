/*
 * Wraps a dev step package source so that its package index goes through the inherited
 * compatibility filtering, while its enabled flag still comes from the wrapped source.
 */
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Data;
using Serilog;

namespace Octopus.Core.StepPackages
{
    internal class CompatibilityCheckingDevStepPackageSource : CompatibilityCheckingStepPackageSource, IDevStepPackageSource
    {
        readonly IDevStepPackageSource source;
        public CompatibilityCheckingDevStepPackageSource(IDevStepPackageSource source, IStepPackageCompatibilityChecker compatibilityChecker, ILogger logger) : base(source, compatibilityChecker, logger)
        {
            this.source = source;
        }

        public bool IsEnabled => source.IsEnabled;
    }
}
