/*
 * Carries the three upgrade settings a caller wants stored. SetUpgradeConfigurationCommandHandler
 * applies each one to the singleton upgrade document.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Upgrade.MessageContracts;

[MessageContract]
public class SetUpgradeConfigurationCommand : ICommand<SetUpgradeConfigurationCommand, SetUpgradeConfigurationResponse>, ISystemScoped
{
    /// <summary>
    /// This is required for deserialisation.
    /// </summary>
    protected SetUpgradeConfigurationCommand()
    {
    }

    /// <summary>
    /// Sets all three values. The protected parameterless constructor is left for deserialisation,
    /// which fills the setters instead.
    /// </summary>
    public SetUpgradeConfigurationCommand(UpgradeNotificationMode notificationMode, bool allowChecking, bool includeStatistics)
    {
        NotificationMode = notificationMode;
        AllowChecking = allowChecking;
        IncludeStatistics = includeStatistics;
    }

    /// <summary>
    /// The handler applies the notification mode last, after the two flags.
    /// </summary>
    [Required]
    public UpgradeNotificationMode NotificationMode { get; set; }

    [Required] public bool AllowChecking { get; set; }

    [Required] public bool IncludeStatistics { get; set; }
}
