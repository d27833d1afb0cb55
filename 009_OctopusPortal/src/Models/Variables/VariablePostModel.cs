/*
 * Carries one posted variable edit. SaveVariablesCommand treats a non-blank Id as an existing
 * variable and uses IsDeleted to decide whether to remove it.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models.Variables
{
    public class VariablePostModel
    {
        public string Id { get; set; }

        [Required]
        public string Name { get; set; }

        public string Value { get; set; }

        public string EnvironmentId { get; set; }

        public string MachineId { get; set; }

        public string StepId { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsExisting
        {
            get
            {
                // True for any Id that is not null, empty or whitespace.
                return !string.IsNullOrWhiteSpace(Id);
            }
        }
    }
}
