/*
 * An Autofac module that registers the configuration document event contributor once for each of
 * six configuration document types. Each closed type is exposed as its IContributeEvent<,> service
 * and as every other interface it implements. A configuration type missing from the list gets no
 * contributor from this module.
 */
using Autofac;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Modules;

namespace Octopus.Core.Model.Events.Contributors
{
    public class ContributorsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            var types = new[]
            {
                typeof(ConfigurationDocumentEventContributor<FeaturesConfiguration>),
                typeof(ConfigurationDocumentEventContributor<Smtp.SmtpConfiguration>),
                typeof(ConfigurationDocumentEventContributor<PerformanceConfiguration>),
                typeof(ConfigurationDocumentEventContributor<ServerConfiguration>),
                typeof(ConfigurationDocumentEventContributor<UpgradeConfiguration>),
                typeof(ConfigurationDocumentEventContributor<LetsEncryptConfiguration>)
            };

            // AsClosedTypesOf exposes each entry as IContributeEvent<TDocument, string>, which
            // lets event code resolve the contributor by document type.
            builder
                .RegisterTypes(types)
                .AsClosedTypesOf(typeof(IContributeEvent<,>))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScopeOnly();
        }
    }
}
