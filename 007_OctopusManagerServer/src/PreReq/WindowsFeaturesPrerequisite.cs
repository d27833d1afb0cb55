/*
 * Base for prerequisites that need named Windows features, using DISM to list installed features
 * and find any that are disabled. It fails with a ready-made enable command when a required
 * feature exists but is disabled, and passes in every other case.
 */
using System;
using System.Linq;

namespace Octopus.Manager.Server.PreReq
{
    public abstract class WindowsFeaturesPrerequisite : IPrerequisite
    {
        readonly string[] requiredFeaturesIfSupported;

        protected WindowsFeaturesPrerequisite(string[] requiredFeaturesIfSupported)
        {
            this.requiredFeaturesIfSupported = requiredFeaturesIfSupported;
        }

        public abstract string StatusMessage { get; }
        public PrerequisiteCheckResult Check()
        {
            try
            {
                var features = DismClient.GetFeatures().ToList();                                
                // A required name that DISM does not list is not collected, so features that this
                // Windows edition lacks never fail the check; names match regardless of case.
                var disabled = requiredFeaturesIfSupported
                    .Select(required => new { required, dism = features.FirstOrDefault(i => string.Equals(i.FeatureName, required, StringComparison.OrdinalIgnoreCase)) })
                    .Where(a => a.dism != null && a.dism.State == DismFeatureState.Disabled)
                    .Select(a => a.required)
                    .ToList();

                if (disabled.Count > 0)
                {
                    // Only the disabled names go into the enable command, so features that are
                    // already enabled are left out of it.
                    var commands = DismClient.GetEnableFeaturesCommandLine(disabled.ToArray());

                    return PrerequisiteCheckResult.Failed("One or more Windows features need to be enabled before continuing. You can enable the features by executing the following command from an elevated command prompt: ", commands);
                }
            }
            catch
            {
                // ignored
            }

            // Reached when nothing is disabled and also when the DISM query throws, so an error
            // reading features counts as a pass.
            return PrerequisiteCheckResult.Successful();
        }
    }
}
