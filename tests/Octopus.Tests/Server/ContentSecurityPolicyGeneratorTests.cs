/*
 * Checks that when framing is allowed from anywhere, the generated Content Security Policy has no
 * frame-ancestors directive, while script-src still carries the nonce passed in.
 */
using CalvaDor.Web.Infrastructure.Headers;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.WebPortal;
using Octopus.FeatureToggles;

namespace Octopus.Tests.Server;

public class ContentSecurityPolicyGeneratorTests
{
    [Fact]
    public void Framing_allowed_from_anywhere_still_gives_scripts_their_own_directive()
    {
        var memento = Substitute.For<IWebConfigurationMemento>();
        memento.XFrameOptions.Returns(XFrameOption.None);
        memento.XFrameOptionAllowFrom.Returns("*");
        memento.DynamicExtensionsSettings.Returns(new DynamicExtensionsSettings());
        var generator = new ContentSecurityPolicyGenerator(new ContentSecurityPolicyReportingConfiguration(), new BaseUriFeatureToggle(Substitute.For<IInstanceFeatureToggleSource>()));

        // Puts the generated components into a dictionary so each directive can be looked up by
        // name; "abc" is the nonce, expected back as 'nonce-abc'.
        var components = generator.GenerateComponents(memento, "abc").ToDictionary(c => c.Key, c => c.Value);

        Assert.False(components.ContainsKey("frame-ancestors"));
        Assert.Contains("'nonce-abc'", components["script-src"]);
    }
}
