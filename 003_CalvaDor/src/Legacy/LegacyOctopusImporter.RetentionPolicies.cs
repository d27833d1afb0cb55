/*
 * Converts a legacy retention-policy document into a new RetentionPolicy and saves it through
 * StoreMappedDocument. The keep-all policy is the exception: it is only recorded in identityMap
 * under its unchanged id. Three static helpers each return the Name member of a dynamic object.
 */
using System;
using Raven.Client;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        void ImportRetentionPolicy(Document doc, IDocumentSession session)
        {
            // The keep-all policy is mapped to itself in identityMap and no document is stored, so
            // its destination id equals its source id.
            if (doc.Reference.SourceId == Octopus.Platform.Documents.Model.Projects.RetentionPolicy.KeepAllId)
            {
                doc.Reference.DestinationId = doc.Reference.SourceId;
                identityMap.Add(doc.Reference.SourceId, doc.Reference);
                return;
            }
            var d = doc.BodyDynamic;
            // Each of the three periods copies QuantityToKeep as read and converts the legacy unit
            // through Unit.
            var retentionPolicy = new Octopus.Platform.Documents.Model.Projects.RetentionPolicy()
            {
                Name = (string)d.Name,
                TentacleDeployments = new Octopus.Platform.Model.RetentionPeriod(
                    d.TentacleDeployments.QuantityToKeep,
                    Unit(d.TentacleDeployments.Unit)),
                DeployedReleases = new Octopus.Platform.Model.RetentionPeriod(
                    d.DeployedReleases.QuantityToKeep,
                    Unit(d.DeployedReleases.Unit)),
                UndeployedReleases = new Octopus.Platform.Model.RetentionPeriod(
                    d.UndeployedReleases.QuantityToKeep,
                    Unit(d.UndeployedReleases.Unit))
            };
            StoreMappedDocument(session, retentionPolicy, doc);
        }

        /// <summary>
        /// Name is bound at runtime, so the result's type is whatever the passed object holds.
        /// </summary>
        static dynamic GetRetentionPolicyName(dynamic rp)
        {
            return rp.Name;
        }

        static dynamic GetEnvironmentName(dynamic e)
        {
            return e.Name;
        }

        static dynamic GetMachineName(dynamic m)
        {
            return m.Name;
        }
    }
}
