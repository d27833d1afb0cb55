namespace CalvaDor.MessageContracts;

/// <summary>
/// Sets the server-wide default retention in days; no value clears it.
/// </summary>
[MessageContract]
public class ModifyRetentionDefaultConfigurationCommand : ICommand<ModifyRetentionDefaultConfigurationCommand, ModifyRetentionDefaultConfigurationResponse>, ISystemScoped
{
    protected ModifyRetentionDefaultConfigurationCommand()
    {
    }

    public ModifyRetentionDefaultConfigurationCommand(int? retentionDays)
    {
        RetentionDays = retentionDays;
    }

    [Optional]
    public int? RetentionDays { get; set; }
}
