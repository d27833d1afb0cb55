/*
 * Holds the leaser host, API key and worker pool templates as an API resource, and validates the
 * templates whenever validation runs on this object. Validate gives each template its own nested
 * ValidationContext, so every template's attribute rules are checked and all their errors end up
 * in one list.
 */
using IId = Octopus.Data.Model.IId;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;

namespace CalvaDor.Configuration.DynamicWorkerPool
{
    // DynamicWorkerPool is used internally by Octopus Cloud, we do not support configuring
    // Dynamic Worker Pools via the API for On-Prem installs
    [OctopusClientShouldNotImplementThis("This is only needed for Octopus Cloud, and not supported for On-Prem installs")]
    public class DynamicWorkerPoolConfigResource : IResource, IId, IValidatableObject
    {
        public string Id { get; set; }
        public LinkCollection Links { get; set; }

        [DisplayName("Leaser Host")]
        public string LeaserHost { get; set; }

        [DisplayName("Leaser API Key")]
        public string LeaserApiKey { get; set; }

        [DisplayName("Worker Pool Templates")]
        public DynamicWorkerPoolTemplateResource[] PoolTemplates { get; set; }

        /// <summary>
        /// Results are collected from all templates before returning, so one bad template does not
        /// hide errors in the ones after it.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            // A null template array returns an empty list, which counts as valid.
            if (PoolTemplates != null)
                foreach (var template in PoolTemplates)
                {
                    var context = new ValidationContext(template, validationContext, null);
                    // Passing true checks every attribute on the template's properties, not only
                    // Required ones, and each call adds its errors to the shared results list.
                    Validator.TryValidateObject(template, context, results, true);
                }

            return results;
        }
    }
}
