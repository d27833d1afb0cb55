/*
 * A configuration document that holds the activity log directory; SingletonId supplies the ID of
 * its single stored instance.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogStorageConfiguration : Octopus.Data.Model.Configuration.IConfigurationDocument
    {
        public static string SingletonId = "activitylogstorage-single";

        public string Id { get; set; }

        public string LogsDirectory { get; set; }
    }
}
