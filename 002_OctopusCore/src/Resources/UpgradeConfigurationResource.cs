/*
 * Holds the settings for new-version notices: the notification mode, whether upgrade checks run,
 * and a statistics flag. Display names and a description are attached for presentation.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources;

[MessageContract]
[Description("Octopus can notify users when a new version is available.")]
public class UpgradeConfigurationResource : Resource
{
    [DisplayName("Notification mode")]
    [HasOptions]
    public UpgradeNotificationMode NotificationMode { get; set; }

    [DisplayName("Check for upgrades")]
    public bool AllowChecking { get; set; }

    [DisplayName("Include statistics (Deprecated)")]
    public bool IncludeStatistics { get; set; }
}
