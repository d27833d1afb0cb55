using Octopus.Core.Security.Restrictions;

namespace Octopus.Tests.Core.Security;

public class SpaceRestrictionTests
{
    public class TaggedDocument
    {
        public List<string> Tags { get; init; } = new();
    }

    [Fact]
    public void An_is_empty_expression_for_a_list_of_strings_compares_its_count_with_zero()
    {
        var isEmpty = RestrictionExpressions.CreateIsEmptyExpression<TaggedDocument>(typeof(TaggedDocument).GetProperty(nameof(TaggedDocument.Tags))!).Compile();

        Assert.True(isEmpty(new TaggedDocument()));
        Assert.False(isEmpty(new TaggedDocument { Tags = ["a"] }));
    }
}
