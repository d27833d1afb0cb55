namespace CalvaDor.Configuration.WebPortal
{
    /// <summary>
    /// The service under which the web portal's configuration settings provider is registered.
    /// </summary>
    public interface IWebPortalConfigurationSettings
    {
    }
}
