/*
 * Declares a synchronous, void check of a default lifecycle release retention policy.
 */
using Octopus.Core.Model.Retention;

namespace Octopus.Core.Features.Retention;

public interface IDefaultRetentionPolicyLicenseChecker
{
    void Check(SpaceDefaultLifecycleReleaseRetentionPolicy model);
}
