/*
 * Singleton configuration document holding upgrade notification settings: a notification mode and
 * two flags. The values sit in a nested JsonColumn object. Because the property setters are
 * private, callers change them only through the Change methods. The paired entity type
 * configuration maps JsonColumn for storage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Configuration.Upgrade;

public partial class UpgradeConfiguration : ConfigurationDocument, INamed
{
    public static readonly string SingletonId = "upgrades";

    public UpgradeConfiguration()
        : base(SingletonId)
    {
    }

    JsonColumn Json { get; set; } = new();

    [NotMapped]
    public UpgradeNotificationMode NotificationMode
    {
        get => Json.NotificationMode;
        private set => Json.NotificationMode = value;
    }

    [NotMapped]
    public bool AllowChecking
    {
        get => Json.AllowChecking;
        private set => Json.AllowChecking = value;
    }

    [NotMapped]
    public bool IncludeStatistics
    {
        get => Json.IncludeStatistics;
        private set => Json.IncludeStatistics = value;
    }

    [NotMapped]
    public string Name => "UpgradeConfiguration";

    public void ChangeNotificationMode(UpgradeNotificationMode notificationMode)
    {
        // Enum.GetName returns null for an integer cast to the enum that matches no named member,
        // so such a value is rejected here; the message lists every valid name joined with "and".
        if (string.IsNullOrEmpty(Enum.GetName(notificationMode)))
        {
            throw new DomainException(
                $"Supplied enum value is not valid. Valid values are {Enum.GetNames<UpgradeNotificationMode>().ReadableJoin("and")}.");
        }

        NotificationMode = notificationMode;
    }

    public void ChangeAllowChecking(bool allowChecking)
    {
        AllowChecking = allowChecking;
    }

    public void ChangeIncludeStatistics(bool includeStatistics)
    {
        IncludeStatistics = includeStatistics;
    }

    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    internal partial class JsonColumn
    {
        /// <summary>
        /// Until changed, the mode holds the enum's zero value and both flags are false.
        /// </summary>
        public UpgradeNotificationMode NotificationMode { get; set; }
        public bool AllowChecking { get; set; }

        public bool IncludeStatistics { get; set; }
    }
}
