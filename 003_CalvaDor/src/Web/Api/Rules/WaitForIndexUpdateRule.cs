/*
 * After-rule that waits for the RavenDB index TIndex to catch up with the session's last write. It
 * does this by running an Any() query that waits up to 60 seconds for non-stale results, then
 * discards the result.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Web.Api;
using Raven.Client;
using Raven.Client.Indexes;

namespace CalvaDor.Web.Api.Rules
{
    public class WaitForIndexUpdateRule<TIndex> : IAfterRule where TIndex : AbstractIndexCreationTask, new()
    {
        readonly ILog log = Log.Octopus();

        public IDocumentSession Session { get; set; }

        /// <summary>
        /// The setter is private and the class never assigns it, so it stays null.
        /// </summary>
        public string Description { get; private set; }

        public void After(Response result, ISpecialRuleContext context)
        {
            try
            {
                Session
                    .Query<dynamic, TIndex>()
                    .Customize(c => c.WaitForNonStaleResultsAsOfLastWrite(TimeSpan.FromSeconds(60)))
                    .Any();
            }
            catch (Exception ex)
            {
                // Any exception is only logged at info level, so the response passes through
                // unchanged.
                log.InfoFormat(ex, "Unable to query the index '{0}' after the operation", typeof (TIndex).Name);
            }
        }
    }
}
