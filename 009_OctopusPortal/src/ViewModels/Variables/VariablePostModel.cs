/*
 * Form-post shape of one variable row. Name is required and trimmed, and the environment, role,
 * step and machine scopes are optional. IsEdited and IsDeleted carry the client's changes, and
 * IsExisting is true only when Id is not blank.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Portal.Application;

namespace Octopus.Portal.ViewModels.Variables
{
    public class VariablePostModel
    {
        public string Id { get; set; }
        [Required]
        [Trim]
        public string Name { get; set; }
        public string Value { get; set; }

        public string EnvironmentId { get; set; }
        public string Role { get; set; }
        public string StepId { get; set; }
        public string MachineId { get; set; }

        public bool IsDeleted { get; set; }
        public bool IsEdited { get; set; }

        public bool IsExisting {
            get { return !string.IsNullOrWhiteSpace(Id); }
        }
    }
}
