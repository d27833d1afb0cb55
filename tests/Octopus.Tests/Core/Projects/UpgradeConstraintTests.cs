/*
 * Checks that the query prefix built from the mask 1.2.x matches 1.2.5 but not 1.20.0, so minor 2
 * is not taken for 20.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Tests.Core.Projects;

public class UpgradeConstraintTests
{
    [Fact]
    public void A_minor_version_mask_does_not_match_a_later_two_digit_minor()
    {
        var prefix = UpgradeConstraint.Create("1.2.x").TransformForQuery();

        Assert.StartsWith(prefix, "1.2.5");
        Assert.False("1.20.0".StartsWith(prefix));
    }
}
