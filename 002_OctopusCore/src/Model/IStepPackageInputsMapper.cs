using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model
{
    /// <summary>
    /// In the example the target's Version 1.2.89 is replaced by the previous 1.2.9; PackageID 123
    /// matches in both. The step id and version are passed only for validation.
    /// </summary>
    public interface IStepPackageInputsMapper
    {
        /// <summary>
        /// Combines the data from previous and target.
        ///
        /// Designed to be used to comb values from original inputs onto the replacement inputs. This is current not a true merge, but if features from the step are lost (Such as a new property being added), then we can return IMergeable{T} to allow for merging this.
        /// Eg:
        ///  - Target:   { PackageID: "123", Version: "1.2.89" }
        ///  - Previous: { PackageID: "123", Version: "1.2.9"}
        ///  - Output:   { PackageID: "123", Version: "1.2.9" }
        ///
        /// The Version was kepts as a property specified in the step template.
        /// Was previously not a declared property of the step template
        /// </summary>
        /// <param name="stepId">Step, for validation</param>
        /// <param name="version">Version, for validation</param>
        StepPackageInputs Map(string stepId, string version, StepPackageInputs target, StepPackageInputs previous);
    }
}
