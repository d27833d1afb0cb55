namespace Octopus.Core.ServerTasks;

/// <summary>
/// Column lengths of the server task table; they match the task's entity type configuration,
/// where description and error message are left unbounded.
/// </summary>
public static class ServerTaskFieldKeys
{
    public const int NameMaxLength = 50;
    public const int DescriptionMaxLength = int.MaxValue;
    public const int ErrorMessageMaxLength = int.MaxValue;
    public const int ConcurrencyTagMaxLength = 100;
    public const int ServerNodeIdMaxLength = 250;
}
