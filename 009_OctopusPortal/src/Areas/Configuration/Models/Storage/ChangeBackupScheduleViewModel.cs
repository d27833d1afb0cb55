/*
 * Adds the start-hour and repeat-interval option lists to the backup form fields.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class ChangeBackupScheduleViewModel : ChangeBackupSchedulePostModel
    {
        public IList<SelectListItem> StartOptions { get; set; }
        public IList<SelectListItem> RepeatOptions { get; set; }
    }
}
