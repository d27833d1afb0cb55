namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// Adds options to the configure command: each option's action runs when the option is given,
/// after the database is available.
/// </summary>
public interface IContributeToConfigureCommand
{
    IEnumerable<ConfigureCommandOption> GetOptions();
}
