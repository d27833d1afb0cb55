/*
 * Turns sequences of identified documents into typed reference collections, and removes
 * environment or worker-pool references that match a set of documents. Each Except overload keeps
 * a reference only when none of the documents to exclude reports a match for it through that
 * document type's IsMatch. The result is built as a new collection, and the input collection is
 * left as it was.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.WorkerPools;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.TinyTypes;

namespace Octopus.Core.Extensions
{
    public static class ReferenceCollectionExtensionMethods
    {
        /// <summary>
        /// Each document's Id string is passed on, and ToReferenceCollection&lt;T&gt; turns those
        /// strings into T.
        /// </summary>
        public static ReferenceCollection<T> ToReferenceCollection<T>(this IEnumerable<IId> documents) where T : TinyType<string>
        {
            return documents.Select(document => document.Id).ToReferenceCollection<T>();
        }

        public static ReferenceCollection<DeploymentEnvironmentIdOrName> Except(this ReferenceCollection<DeploymentEnvironmentIdOrName> references, IEnumerable<StaticDeploymentEnvironment> toExclude)
        {
            // toExclude is enumerated once for every reference. If toExclude is empty, every
            // reference is kept.
            return references.Where(reference => toExclude.None(x => x.IsMatch(reference))).ToReferenceCollection();
        }

        public static ReferenceCollection<DeploymentEnvironmentIdOrName> Except(this ReferenceCollection<DeploymentEnvironmentIdOrName> references, IEnumerable<DeploymentEnvironmentBase> toExclude)
        {
            return references.Where(reference => toExclude.None(x => x.IsMatch(reference))).ToReferenceCollection();
        }

        /// <summary>
        /// Uses the same rule as the environment overloads, applied to WorkerPool documents.
        /// </summary>
        public static ReferenceCollection<WorkerPoolIdOrName> Except(this ReferenceCollection<WorkerPoolIdOrName> references, IEnumerable<WorkerPool> toExclude)
        {
            return references.Where(reference => toExclude.None(x => x.IsMatch(reference))).ToReferenceCollection();
        }
    }
}
