/*
 * Checks that data versions differing in their first byte are ordered and unequal, and that a
 * shorter prefix sorts before the longer version.
 */
using Octopus.Core.Model;

namespace Octopus.Tests.Core.Model;

public class DataVersionTests
{
    [Fact]
    public void Versions_differing_in_the_first_byte_or_in_length_are_ordered_not_equal()
    {
        var older = new DataVersion(new byte[] { 0, 0, 0, 0, 0, 0, 0, 9 });
        var newer = new DataVersion(new byte[] { 1, 0, 0, 0, 0, 0, 0, 9 });

        Assert.True(older < newer);
        Assert.NotEqual(older, newer);
        Assert.True(new DataVersion(new byte[] { 1, 2 }).CompareTo(new DataVersion(new byte[] { 1, 2, 3 })) < 0);
    }
}
