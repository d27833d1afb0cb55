/*
 * Command asking for a step package's stored inputs to be migrated toward a given major version;
 * the handler turns these inputs into a JSON object and returns the migrated result.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    [MessageContract]
    public class MigrateStepPackageInputsCommand : ICommand<MigrateStepPackageInputsCommand, MigrateStepPackageInputsResponse>, ISystemScoped
    {
        protected MigrateStepPackageInputsCommand() { }

        public MigrateStepPackageInputsCommand(string stepPackageId, string stepPackageVersion, StepPackageInputsResource inputs, int targetMajorVersion)
        {
            StepPackageId = stepPackageId;
            StepPackageVersion = stepPackageVersion;
            Inputs = inputs;
            TargetMajorVersion = targetMajorVersion;
        }

        [Required]
        public string StepPackageId { get; set; }
    
        [Required]
        public string StepPackageVersion { get; set; }
    
        [Required]
        public StepPackageInputsResource Inputs { get; set; }

        /// <summary>
        /// As a non-nullable int this is never null, so the Required check also passes when it is
        /// left at 0.
        /// </summary>
        [Required]
        public int TargetMajorVersion { get; set; }
    }
}
