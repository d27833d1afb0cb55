using Microsoft.Extensions.DependencyInjection;

namespace CalvaDor.Extensibility.Web.Api
{
    /// <summary>
    /// Adds services to the web host's service collection while the host is being built; every
    /// registered contributor is called once.
    /// </summary>
    public interface IContributeToWebServices
    {
        void ContributeTo(IServiceCollection services);
    }
}
