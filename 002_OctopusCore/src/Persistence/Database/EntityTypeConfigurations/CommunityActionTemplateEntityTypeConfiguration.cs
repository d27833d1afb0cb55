/*
 * Tells Entity Framework how to store a community action template's nested JSON data: the private
 * Json property goes through a JSON converter and comparer that the caller supplies through the
 * constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Persistence.Database.EntityTypeConfigurations
{
    internal class CommunityActionTemplateEntityTypeConfiguration : IEntityTypeConfiguration<CommunityActionTemplate>
	{
        private readonly JsonValueConverter<CommunityActionTemplate.JsonColumn> converter;
        private readonly JsonValueComparer<CommunityActionTemplate.JsonColumn> valueComparer;

        public CommunityActionTemplateEntityTypeConfiguration(JsonValueConverter<CommunityActionTemplate.JsonColumn> converter,
            JsonValueComparer<CommunityActionTemplate.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.valueComparer = jsonValueComparer;
        }
        public void Configure(EntityTypeBuilder<CommunityActionTemplate> builder)
        {
            // The property is named by string because it is private to the entity. The converter
            // turns the whole JsonColumn into one stored value, and the comparer lets EF detect
            // changes made inside that object, which a reference comparison would miss.
            builder.Property("Json")
                .HasConversion(converter, valueComparer);
        }
    }
}
