/*
 * Backup form fields; both integers are counts of whole hours.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class ChangeBackupSchedulePostModel
    {
        public bool BackupAutomatically { get; set; }
        public string BackupToDirectory { get; set; }
        public int BackupEvery { get; set; }
        public int StartingFrom { get; set; }
    }
}
