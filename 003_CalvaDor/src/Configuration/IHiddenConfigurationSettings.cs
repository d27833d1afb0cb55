/*
 * An internal interface through which configuration settings report whether they are hidden.
 */
namespace CalvaDor.Configuration
{
    interface IHiddenConfigurationSettings
    {
        bool IsHidden { get; }
    }
}
