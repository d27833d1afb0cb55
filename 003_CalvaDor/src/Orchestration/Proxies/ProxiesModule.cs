/*
 * Makes WebClientWithTimeout the implementation of IWebClient.
 */
using Autofac;

namespace CalvaDor.Orchestration.Proxies
{
    public class ProxiesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebClientWithTimeout>().As<IWebClient>();
        }
    }
}
