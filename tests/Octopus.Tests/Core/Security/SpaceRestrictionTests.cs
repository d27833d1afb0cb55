/*
 * Tests space-partition rules in three cases. The first is a decorator that adds a space access
 * check on top of an inner restriction. The second is the filter built from a definition that
 * names no spaces, and the third is the is-empty expression made for a list property. The nested
 * document types give each case a minimal shape.
 */
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Spaces;

namespace Octopus.Tests.Core.Security;

public class SpaceRestrictionTests
{
    public class SpaceDocument : IMayHaveSpace
    {
        public SpaceId SpaceId { get; init; } = null!;
    }

    /// <summary>
    /// The attribute allows this type in the system partition, so the test checks that an empty
    /// space list excludes it as well.
    /// </summary>
    [CanBeInSystemPartition]
    public class MixedDocument : IMayHaveSpace
    {
        public SpaceId SpaceId { get; init; } = null!;
    }

    public class TaggedDocument
    {
        public List<string> Tags { get; init; } = new();
    }

    [Fact]
    public void Deleting_a_document_type_needs_access_to_the_space()
    {
        var principal = Substitute.For<ISpacePartitionPrincipal>();
        principal.HasAnyPermissions().Returns(false);
        var inner = Substitute.For<IRestriction<SpaceDocument, ISpacePartitionPrincipal>>();
        // The inner restriction allows the delete, so a veto can only come from the decorator's
        // own check of a principal with no permissions.
        inner.CanDeleteDocumentType(principal).Returns(RestrictionResult.Allow());

        var result = new SpaceAccessRestrictionDecorator<SpaceDocument>(inner).CanDeleteDocumentType(principal);

        Assert.True(result.IsVetoed);
    }

    [Fact]
    public void An_empty_list_of_specific_spaces_matches_no_document()
    {
        var noSpaces = SpacePartitionsDefinition.SpecificSpaces(Array.Empty<SpaceId>());
        var inSpace = new SpaceId("Spaces-1");

        // Each filter expression is compiled to a delegate, so it can be run on plain objects.
        var spaceFilter = new SpacePartitionFilter<SpaceDocument>(noSpaces).FilterConditionExpression<SpaceDocument>().Compile();
        var mixedFilter = new SpacePartitionFilter<MixedDocument>(noSpaces).FilterConditionExpression<MixedDocument>().Compile();

        Assert.False(spaceFilter(new SpaceDocument { SpaceId = inSpace }));
        Assert.False(mixedFilter(new MixedDocument { SpaceId = inSpace }));
    }

    [Fact]
    public void An_is_empty_expression_for_a_list_of_strings_compares_its_count_with_zero()
    {
        // The expression is built from the Tags property found by reflection; an empty list gives
        // true and a list with one item gives false.
        var isEmpty = RestrictionExpressions.CreateIsEmptyExpression<TaggedDocument>(typeof(TaggedDocument).GetProperty(nameof(TaggedDocument.Tags))!).Compile();

        Assert.True(isEmpty(new TaggedDocument()));
        Assert.False(isEmpty(new TaggedDocument { Tags = ["a"] }));
    }
}
