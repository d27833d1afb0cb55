/*
 * Holds the posted project fields with length and required-field limits.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models.Projects
{
    public class EditProjectPostModel
    {
        public string Id { get; set; }

        [StringLength(100)]
        [Required]
        public string Name { get; set; }

        [StringLength(20000)]
        public string Description { get; set; }

        /// <summary>
        /// A null, empty or whitespace Id marks a new project.
        /// </summary>
        public bool IsExisting
        {
            get { return !string.IsNullOrWhiteSpace(Id); }
        }
    }
}
