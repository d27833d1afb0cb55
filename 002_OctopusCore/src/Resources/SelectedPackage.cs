using System;

namespace Octopus.Core.Resources
{
    public class SelectedPackage
    {
        public SelectedPackage()
        {
        }

        /// <summary>
        /// Arguments come in the order action, reference name, version, which differs from the
        /// order of the assignments below.
        /// </summary>
        public SelectedPackage(string actionName, string packageReferenceName, string version)
        {
            ActionName = actionName;
            Version = version;
            PackageReferenceName = packageReferenceName;
        }

        /// <summary>
        /// Reads and writes ActionName, so both names always hold the same value.
        /// </summary>
        [Obsolete("Replaced by ActionName")]
        public string StepName
        {
            get => ActionName;
            set => ActionName = value;
        }

        /// <summary>
        /// The name of the action relevant for the selection
        /// </summary>
        public string ActionName { get; set; }

        /// <summary>
        /// The NuGet version of the selected package
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The package reference name (within the step)
        /// </summary>
        public string PackageReferenceName { get; set; }
    }
}
