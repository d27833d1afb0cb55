/*
 * Checks that a page fills its URI template with skip and take for the Self link. The next-page
 * link moves skip forward by take, from 0 to 2.
 */
using Octopus.Core.Infrastructure;

namespace Octopus.Tests.Core.Infrastructure;

public class PaginatedResourceCollectionExtensionMethodsTests
{
    [Fact]
    public void A_page_gets_its_pagination_links_with_the_page_skip_and_take()
    {
        var collection = new[] { "a", "b" }.ToPaginatedCollection("/api/things{?skip,take}", 0, 2, 5, null);

        Assert.Equal("/api/things?skip=0&take=2", (string)collection.Links["Self"]);
        Assert.Equal("/api/things?skip=2&take=2", (string)collection.Links["Page.Next"]);
    }
}
