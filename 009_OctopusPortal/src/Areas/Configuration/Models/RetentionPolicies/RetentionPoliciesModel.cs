/*
 * Wraps the retention policy resources for the list view.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;

namespace Octopus.Portal.Areas.Configuration.Models.RetentionPolicies
{
    public class RetentionPoliciesModel
    {
        /// <summary>
        /// Keeps the sequence it is given as is, with no copying or checks.
        /// </summary>
        public RetentionPoliciesModel(IEnumerable<RetentionPolicyResource> retentionPolicies)
        {
            RetentionPolicies = retentionPolicies;
        }

        public IEnumerable<RetentionPolicyResource> RetentionPolicies { get; set; }
    }
}
