/*
 * Builds the storage overview page. The studio link takes the port from the document store URL and
 * the host from the current request. The backup fields come from the singleton configuration. The
 * schedule is formatted as text, and statistics are fetched from the database when the page is
 * built.
 */
using System;
using System.Web;
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class IndexModelBuilder
    {
        readonly IDocumentSession session;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public IndexModel Build(HttpContextBase httpContext)
        {
            var installedUri = new Uri(session.Advanced.DocumentStore.Url);
            installedUri = new Uri("http://" + httpContext.Request.Url.Host + ":" + installedUri.Port);
            var configuration = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
            return new IndexModel
            {
                Url = new Uri(installedUri, new Uri("/raven/studio.html", UriKind.Relative)).ToString(),
                BackupToDirectory = configuration.BackupToDirectory,
                BackupAutomatically = configuration.BackupAutomatically,
                BackupSchedule =
                    string.Format("Every {0:n0} hour(s) starting at {1:hh\\:mm tt} (local server time)",
                        configuration.BackupEvery.TotalHours,
                        DateTime.Now.Date.Add(configuration.StartingFrom)),
                NextDue = configuration.NextDue,
                Statistics = session.Advanced.DocumentStore.DatabaseCommands.GetStatistics()
            };
        }
    }
}
