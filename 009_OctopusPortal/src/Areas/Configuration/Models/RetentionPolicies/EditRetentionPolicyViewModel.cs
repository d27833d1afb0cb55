/*
 * Holds the retention policy edit form: a name and three keep-all or keep-quantity settings, plus
 * a source for the unit options.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Configuration.Models.RetentionPolicies
{
    public class EditRetentionPolicyViewModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Each KeepAll flag turns off validation of its matching Quantity, and the save command
        /// then ignores that quantity.
        /// </summary>
        public bool UndeployedKeepAll { get; set; }

        public bool DeployedKeepAll { get; set; }

        public int UndeployedQuantity { get; set; }

        public int DeployedQuantity { get; set; }

        public bool TentacleKeepAll { get; set; }

        public int TentacleQuantity { get; set; }

        public RetentionUnit TentacleUnit { get; set; }

        /// <summary>
        /// A delegate rather than a list, so the options are built only when called.
        /// EditRetentionPolicyViewModelBuilder.Rebuild sets it.
        /// </summary>
        public Func<IEnumerable<SelectListItem>> Units { get; set; }

        /// <summary>
        /// A blank Id means a new policy. For example, Id "" gives false.
        /// </summary>
        public bool IsExisting { get { return !string.IsNullOrWhiteSpace(Id); } }
    }
}
