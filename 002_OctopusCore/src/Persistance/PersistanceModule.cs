/*
 * Registers RavenDB persistence in Autofac: one shared DocumentStore for the container, and per
 * lifetime scope one session, one unit of work and one unit-of-work factory. The store is built
 * from the configured host and port, tuned through its conventions and initialized. It is then
 * given a request hook that lengthens HTTP timeouts. Because sessions are scoped,
 * UnitOfWorkFactory gets a fresh session by starting a new lifetime scope.
 */
using System.Net;
using Autofac;
using Octopus.Core.Migrations;
using Octopus.Shared.Configuration;
using Raven.Abstractions.Connection;
using Raven.Client;
using Raven.Client.Document;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Converters;

namespace Octopus.Core.Persistance
{
    public class PersistanceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<UnitOfWork>()
                .As<IUnitOfWork>()
                .InstancePerLifetimeScope();

            builder.RegisterType<UnitOfWorkFactory>()
                .As<IUnitOfWorkFactory>()
                .InstancePerLifetimeScope();

            builder.Register(c =>
                {
                    var config = c.Resolve<IOctopusConfiguration>();
                    var url = "http://" + config.RavenHostName + ":" + config.RavenPort;

                    // Ids use '-' between their parts, queries wait until results are not stale as
                    // of the last write, and a session may send at most 30 requests.
                    var store = new DocumentStore
                    {
                        Url = url,
                        Conventions =
                        {
                            IdentityPartsSeparator = "-",
                            DefaultQueryingConsistency = ConsistencyOptions.AlwaysWaitForNonStaleResultsAsOfLastWrite,
                            CustomizeJsonSerializer = serializer =>
                            {
                                // Stores System.Version values as strings.
                                serializer.Converters.Add(new VersionConverter());
                            },
                            MaxNumberOfRequestsPerSession = 30
                        }
                    }

                    .RegisterListener(new JsonCapturer.Listener());

                    store.Initialize();

                    // Every HTTP request the store makes from here on passes through
                    // OnConfigureRequest.
                    store.JsonRequestFactory.ConfigureRequest += OnConfigureRequest;

                    return store;
                }).As<IDocumentStore>().SingleInstance();

            // Each lifetime scope opens its own session with the process's default network
            // credentials; UnitOfWork receives this same session within the scope.
            builder.Register(c => c.Resolve<IDocumentStore>().OpenSession(new OpenSessionOptions{Credentials = CredentialCache.DefaultNetworkCredentials})).As<IDocumentSession>().InstancePerLifetimeScope();
        }

		/// <summary>
		/// Sets the overall timeout to 60000 ms (one minute), and for an HttpWebRequest also the
		/// read/write stream timeout.
		/// </summary>
		static void OnConfigureRequest(object sender, WebRequestEventArgs args)
		{
			args.Request.Timeout = 60000;

			var request = args.Request as HttpWebRequest;
			// Request types other than HttpWebRequest keep their default read/write timeout.
			if (request != null)
			{
				request.ReadWriteTimeout = 60000;
			}
		}
	}
}
