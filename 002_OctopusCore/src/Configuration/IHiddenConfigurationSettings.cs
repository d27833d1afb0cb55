/*
 * Flag that tells whether a configuration setting is hidden.
 */
namespace Octopus.Core.Configuration;

public interface IHiddenConfigurationSettings
{
    bool IsHidden { get; }
}
