/*
 * Describes a dependency an action has before worker leasing when no package has to be acquired.
 * It keeps the package identity but gives the base no requiring machines. Cloning and equality
 * members come from the generator attributes.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsNoPackageRequiredByActionBeforeLeasing : ExecutionsDependencyRequiredByActionBeforeLeasing, IDeepCloneable<ExecutionsNoPackageRequiredByActionBeforeLeasing>, IEquatable<ExecutionsNoPackageRequiredByActionBeforeLeasing>
    {
        public ExecutionsPackageIdentity Identifier { get; private set; }

        /// <summary>
        /// Required for deepclone
        /// </summary>
        private ExecutionsNoPackageRequiredByActionBeforeLeasing() { }

        /// <summary>
        /// The empty collection expression passed to the base means no machine is recorded as
        /// needing this package.
        /// </summary>
        public ExecutionsNoPackageRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference,
            ExecutionsPackageIdentity packageIdentity,
            bool isRawScripting)
            : base(actionPackageReference, isRawScripting, [])

        {
            Identifier = packageIdentity;
        }
    }
}
