/*
 * Checks that UrlDecode reverses UrlEncode for text containing a space.
 */
using CalvaDor.Extensibility;

namespace Octopus.Tests.Server;

public class UrlEncoderTests
{
    [Fact]
    public void Text_with_spaces_round_trips_through_encode_and_decode()
    {
        var encoder = new UrlEncoder();

        Assert.Equal("release notes", encoder.UrlDecode(encoder.UrlEncode("release notes")));
    }
}
