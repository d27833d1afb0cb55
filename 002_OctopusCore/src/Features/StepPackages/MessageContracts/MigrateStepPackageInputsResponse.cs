/*
 * Result of an inputs migration: the package id, the version the migrator reports and the migrated
 * inputs.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    [MessageContract]
    public class MigrateStepPackageInputsResponse
    {
        [Required]
        public string StepPackageId { get; set; }

        [Required]
        public string StepPackageVersion { get; set; }

        [Required]
        public StepPackageInputsResource Inputs { get; set; }
    }
}
