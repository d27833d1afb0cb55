/*
 * Closed set of diff outcomes, held as a string tiny type. The constructor is private, so
 * Unchanged, Changed, Removed and Added, built here, are the only instances code outside this
 * class can use.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class KubernetesResourceManifestDiffResult : CaseInsensitiveStringTinyType
    {
        KubernetesResourceManifestDiffResult(string value) : base(value)
        {
        }

        public static readonly KubernetesResourceManifestDiffResult Unchanged = new("Unchanged");
        public static readonly KubernetesResourceManifestDiffResult Changed = new("Changed");
        public static readonly KubernetesResourceManifestDiffResult Removed = new("Removed");
        public static readonly KubernetesResourceManifestDiffResult Added = new("Added");
    }
}
